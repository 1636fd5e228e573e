namespace Drukarki
{
    /// <summary>
    /// Posnet Thermal printer: it speaks the same POSNET protocol that Posnet drives.
    /// </summary>
    public class Thermal : Posnet
    {
        public Thermal(string NrPortu, string _Baud = "9600") : base(NrPortu, _Baud)
        {
        }
    }
}

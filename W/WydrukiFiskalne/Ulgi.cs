/*
 * Lists Ulga entries, each with an int number, a description and a decimal percent, in an array
 * that starts empty, plus a status string.
 */
namespace WydrukiFiskalne
{
    public class Ulgi
    {
        public struct Ulga
        {
            /// <summary>
            /// Numer is an int, the same type as Paragon.Rekord.NrUlgi.
            /// </summary>
            public int Numer { get; set; }
            public string Opis { get; set; }
            public decimal Procent { get; set; }
        }
        public Ulga[] UlgiUstawowe = new Ulga[] { };

        public string Status = "-1 Brak połączenia";

    }
}

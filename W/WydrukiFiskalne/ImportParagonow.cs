/*
 * Holds only a status string for a receipt import, which the constructor sets to "-1 Brak
 * połączenia".
 */
namespace WydrukiFiskalne
{
    public class ImportParagonow
    {
        public string Status;

        public ImportParagonow()
        {
            Status = "-1 Brak połączenia";
        }
    }
}

/*
 * Holds an int line count that defaults to one, plus a status string.
 */
namespace WydrukiFiskalne
{
	public class Wysuw
    {
        public string Status = "-1 Brak połączenia";
        public int IleLinii = 1;
    }
}

/*
 * Holds nothing but a status string, which starts as "-1 Brak połączenia".
 */
namespace WydrukiFiskalne
{
	public class Szuflada
    {
        public string Status = "-1 Brak połączenia";
    }
}

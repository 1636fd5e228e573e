/*
 * Holds only a status string, which starts as "-1 Brak połączenia".
 */
namespace WydrukiFiskalne
{
    public class Test
    {
        public string Status = "-1 Brak połączenia";
    }
}

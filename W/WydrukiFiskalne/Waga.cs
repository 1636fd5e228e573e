/*
 * Carries one measured weight as a decimal that is zero by default, plus a status string.
 */
namespace WydrukiFiskalne
{
    public class Waga
    {
        public string Status = "-1 Brak połączenia";
        public decimal ZmierzonaWaga = 0.0m;
    }
}

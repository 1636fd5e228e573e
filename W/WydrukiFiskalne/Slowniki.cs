/*
 * Bundles four lookup lists, for cashiers, groups, units and products, each an array of small
 * structs, plus a status string.
 */
namespace WydrukiFiskalne
{
    public class Slowniki
    {
        /// <summary>
        /// Cena and Stawka are strings here, unlike the decimal Cena and Stawka in Paragon.Rekord,
        /// so they need parsing before any arithmetic.
        /// </summary>
        public struct Towar
        {
            public string NumerPLU { get; set; }
            public string KodKreskowy { get; set; }
            public string Nazwa { get; set; }
            public string Cena { get; set; }
            public string Stawka { get; set; }
            public string Grupa { get; set; }
            public bool CzyKaucja { get; set; }
            public string Jednostka { get; set; }
        }

        public struct Kasjer
        {
            public string Numer { get; set; }
            public string Nazwa { get; set; }
            public string Haslo { get; set; }
        }

        public struct Grupa
        {
            public string Numer { get; set; }
            public string Nazwa { get; set; }
        }

        public struct Jednostka
        {
            public string Numer { get; set; }
            public string Nazwa { get; set; }
        }

        /// <summary>
        /// There is no constructor. The arrays start with length zero, and struct elements created
        /// by default have null string fields.
        /// </summary>
        public Kasjer[] Kasjerzy = new Kasjer[0];
        public Grupa[] Grupy = new Grupa[0];
        public Jednostka[] Jednostki = new Jednostka[0];
        public Towar[] Towary = new Towar[0];

        public string Status = "-1 Brak połączenia";
    }
}

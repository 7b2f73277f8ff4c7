/*
 * Builds a lazily filled list of countries from two parallel '&'-separated code strings, and lets
 * CountryCondition attach time windows and free hours to entries of that list. The first read of
 * Countries calls NaplnKrajiny, which pairs each three-letter key with the entry at the same
 * position in the second string as an alternative code. Country equality accepts either the key or
 * an alternative, and CountryCondition's Country setter relies on this to swap any given Country
 * for the matching shared entry.
 */
using System;
using System.Collections.Generic;

namespace SPZCommons.StructuresInfo
{
    public class Country
    {
        /// <summary>
        /// Entries pair with allcountryPROcodes by position, so adding, removing or reordering an
        /// entry in either string shifts every later pairing.
        /// </summary>
        public static readonly string allcountry3digcodes = "ALL&AFG&ALB&DZA&AND&AGO&ATG&ARG&ARM&AUS&AUT&AZE&BHS&BHR&BGD&BRB&BLR&BEL&BLZ&BEN&BTN&BOL&BIH&BWA&BRA&BRN&BGR&BFA&BDI&KHM&CMR&CAN&CPV&CAF&TCD&CHL&CHN&COL&COM&COD&COG&CRI&CIV&HRV&CUB&CYP&CZE&DNK&DJI&DMA&DOM&ECU&EGY&SLV&GNQ&ERI&EST&ETH&FJI&FIN&FRA&GAB&GMB&GEO&DEU&GHA&GRC&GRD&GTM&GIN&GNB&GUY&HTI&HND&HUN&ISL&IND&IDN&IRN&IRQ&IRL&ISR&ITA&JAM&JPN&JOR&KAZ&KEN&KIR&PRK&KOR&KWT&KGZ&LAO&LVA&LBN&LSO&LBR&LBY&LIE&LTU&LUX&MKD&MDG&MWI&MYS&MDV&MLI&MLT&MHL&MRT&MUS&MEX&FSM&MDA&MCO&MNG&MNE&MAR&MOZ&MMR&NAM&NRU&NPL&NLD&NZL&NIC&NER&NGA&NOR&OMN&PAK&PLW&PAN&PNG&PRY&PER&PHL&POL&PRT&QAT&ROU&RUS&RWA&KNA&LCA&VCT&WSM&SMR&STP&SAU&SEN&SRB&SYC&SLE&SGP&SVK&SVN&SLB&SOM&ZAF&ESP&LKA&SDN&SUR&SWZ&SWE&CHE&SYR&TJK&TZA&THA&TLS&TGO&TON&TTO&TUN&TUR&TKM&TUV&UGA&UKR&ARE&GBR&USA&URY&UZB&VUT&VAT&VEN&VNM&YEM&ZMB&ZWE&TWN&CXR&CCK&HMD&NFK&NCL&PYF&MYT&GLP&SPM&WLF&ATF&BVT&COK&NIU&TKL&GGY&IMN&JEY&AIA&BMU&IOT&VGB&CYM&FLK&GIB&MSR&PCN&SHN&SGS&TCA&MNP&PRI&ASM&UMI&GUM&VIR&HKG&MAC&FRO&GRL&GUF&MTQ&REU&ALA&ABW&ANT&SJM&ASC&TAA&ATA";
        public static readonly string allcountryPROcodes    = "ALL&-1&44&49&31&-1&-1&73&-1&-1&8&112&-1&56&-1&-1&48&28&-1&-1&-1&-1&24&95&16&-1&43&-1&-1&-1&-1&-1&-1&-1&-1&19&81&52&-1&-1&-1&87&-1&32&-1&-1&6&30&-1&-1&-1&-1&84&-1&-1&-1&58&-1&-1&57&14&-1&-1&51&9&-1&34&-1&-1&-1&-1&-1&-1&-1&2&45&-1&-1&60&-1&37&86&18&-1&-1&59&76&-1&-1&-1&17&55&113&-1&7&72&110&-1&-1&75&5&35&42&-1&-1&36&-1&-1&21&-1&-1&-1&40&-1&91&74&94&92&77&109&-1&96&-1&-1&13&46&-1&-1&-1&71&54&-1&-1&-1&-1&-1&-1&-1&12&38&47&10&4&-1&-1&-1&-1&-1&25&-1&53&-1&33&-1&-1&23&11&20&-1&-1&41&22&-1&-1&-1&97&27&26&78&-1&-1&39&-1&-1&-1&-1&-1&50&93&-1&-1&3&-1&29&-1&-1&-1&-1&185&186&-1&-1&-1&111&51&15&112&-1&91&-1&51&-1&-1&-1&-1&-1&-1&-1&-1&-1&-1&-1&-1&-1&-1&-1&-1&-1&-1&-1&145&143&144&-1&-1&-1&-1&-1&-1&-1&80&-1&-1&-1&-1&-1&-1&-1&-1&-1&-1&-1&-1&-1&-1&-1&-1&-1&-1&-1&79&-1&-1&-1&-1&-1&-1&-1&-1&-1&187&-1&-1&-1&-1&-1&-1&-1&-1";

        private static List<Country> _countries;

        public static List<Country> Countries
        {
            get
            {
                if (_countries == null)
                {
                    // NaplnKrajiny assigns Countries before reading it, so this getter is not
                    // re-entered, and setting Countries to null makes the next read rebuild the
                    // list.
                    NaplnKrajiny();
                }
                return _countries;
            }

            set
            {
                _countries = value;
            }
        }

        public static void NaplnKrajiny()
        {
            try
            {
                Countries = new List<Country>();
                var all3dig = allcountry3digcodes.Split('&');
                var allPRO = allcountryPROcodes.Split('&');
                for (int i = 0; i < all3dig.Length; i++)
                {
                    // Countries[i] is the entry just added only because the list started empty,
                    // and a -1 entry adds no alternative. If allPRO is shorter, allPRO[i] throws
                    // and the catch logs it, so Countries keeps only the entries added so far.
                    Countries.Add(new Country(all3dig[i]));
                    if (allPRO[i] != "-1")
                        Countries[i].AddAlternative(allPRO[i]);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        }

        public string Key { get; set; }

        public List<string> ListOfAlternativesCodes { get; set; }

        public Country()
        {
            Key = "NaN";
            ListOfAlternativesCodes = new List<string>();
        }

        public Country(string key)
        {
            ListOfAlternativesCodes = new List<string>();
            Key = key;
        }

        public Country(string key, List<string> listOfAlternativesCodes)
        {
            try
            {
                ListOfAlternativesCodes = new List<string>();
                Key = key;
                // The caller's list object itself replaces the one just created, so changes made
                // through either reference are shared, and null is stored as given.
                ListOfAlternativesCodes = listOfAlternativesCodes;
            }
            catch (Exception ex)
            {
                Logger.Log(ex, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        }

        public void AddAlternative(string text)
        {
            ListOfAlternativesCodes.Add(text);
        }

        public override string ToString()
        {
            return Key;
        }
        public override bool Equals(object other)
        {
            if (other.GetType() != typeof(Country))
                return false;

            Country o = (Country)other;
            // Only this object's alternatives are searched, so a Country keyed A with alternative
            // B equals one keyed B, while the reverse holds only if the B object lists A; objects
            // of a derived type never match.
            return string.Equals(Key, o.Key) || ListOfAlternativesCodes.Contains(o.Key);
        }
        public override int GetHashCode()
        {
            return Key != null ? Key.GetHashCode() : 0;
        }
    }

    public class CountryCondition
    {
        private Country _country;

        public CountryCondition(Country country, int FreeHour = 0)
        {
            Country = country;
            FreeHours = FreeHour;
            // Od and Do get the same fixed DateTime, so CezPolnoc stays false and FreeHoursDef
            // stays 0.
            DateTime dt = new DateTime(12, 12, 12, 12, 12, 12);
            Do = dt;
            Od = dt;
        }

        public CountryCondition(Country country, DateTime pOd, DateTime pDo, int pFreeHour = 0, int pFreeHoursDef = 0)
        {
            Country = country;
            FreeHours = pFreeHour;
            FreeHoursDef = pFreeHoursDef;
            Od = pOd;
            Do = pDo;
            // Whole DateTime values are compared, date included: Od 22:00 and Do 06:00 on the same
            // day set CezPolnoc, but Od 22:00 on one day and Do 06:00 on the next do not.
            if (pOd>pDo)
            {
                CezPolnoc = true;
            }
        }

        public CountryCondition()
        {
        }

        public Country Country
        {
            get
            {
                return _country;
            }
            set
            {
                // The given instance is never kept, because static Equals calls tcc.Equals(value)
                // for each entry and Find returns the first match. A value that is null or has no
                // match yields null, and a Country keyed by some entry's alternative code resolves
                // to that entry.
                _country = Country.Countries.Find(tcc => Equals(tcc, value));
            }
        }

        public DateTime Od { get; set; }
        public DateTime Do { get; set; }
        public bool CezPolnoc { get; set; }
        public int FreeHours { get; set; }
        public int FreeHoursDef { get; set; }

        public override string ToString()
        {
            var vret = "";
            try
            {
                // Gives output such as "KEY | 22:00 - 06:00 | 2/1", showing only the hours and
                // minutes of Od and Do, and a null Country leaves its slot empty.
                return string.Format("{0} | {1} - {2} | {3}/{4}", Country, Od.ToString("HH:mm"), Do.ToString("HH:mm"), FreeHours, FreeHoursDef);
            }
            catch (Exception) { vret = base.ToString(); }
            return vret;
        }
    }

    internal enum ETypeCountryCondition
    {
        onlyIntoInterval
    }
}

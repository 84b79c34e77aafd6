// Stand-in for the connector's helper services: default document rules and customer data clean-up.
using System.Linq;
using System.Text.RegularExpressions;

namespace FuturitiOptimaConnect
{
    public static class AocsAddFullyRulesDefaults
    {
        /// <summary>Fresh rules on each call: customers found by code, added when new; documents in the buffer.</summary>
        public static AocsAddFullyRules GetRules(AocsDocument.DocumentTypes? documentType)
        {
            return new AocsAddFullyRules
            {
                KontrahentAddWhenNotExist = true,
                KontrahentSearchByAkronim = true,
                KontrahentUpdate = true,
                ArticleSkipWhenQuantityIsZero = true,
                bufor = 1
            };
        }

        public static AocsAddFullyRules DocumentWZRules => GetRules(AocsDocument.DocumentTypes.WZ);
    }

    public static class AocsCustomerService
    {
        private const int NameLength = 50;

        /// <summary>
        /// Trims the texts, takes the separators out of the NIP and, with carryOverLongNames, carries
        /// the end of an over-long name line to the next one at a word break.
        /// </summary>
        public static AocsCustomer FixCustomerDataWithoutSplitWholeWords(AocsCustomer customer, bool carryOverLongNames)
        {
            foreach (var property in typeof(AocsCustomer).GetProperties().Where(p => p.PropertyType == typeof(string)))
                property.SetValue(customer, ((string)property.GetValue(customer))?.Trim());
            if (customer.NipAuto != null)
                customer.NipAuto = Regex.Replace(customer.NipAuto, @"[\s-]", "");
            if (carryOverLongNames)
            {
                string[] names = { customer.Nazwa1, customer.Nazwa2, customer.Nazwa3 };
                for (int i = 0; i < 2; i++)
                {
                    if (names[i] == null || names[i].Length <= NameLength)
                        continue;
                    int cut = names[i].LastIndexOf(' ', NameLength);
                    if (cut <= 0)
                        cut = NameLength;
                    names[i + 1] = (names[i].Substring(cut).Trim() + " " + names[i + 1]).Trim();
                    names[i] = names[i].Substring(0, cut).Trim();
                }
                customer.Nazwa1 = names[0];
                customer.Nazwa2 = names[1];
                customer.Nazwa3 = names[2];
            }
            return customer;
        }
    }
}

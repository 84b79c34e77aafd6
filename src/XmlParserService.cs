/*
 * Turns input files into the Aocs objects the rest of the program works with. JSON files are
 * deserialized with Newtonsoft.Json into ADocument and then either mapped field by field into a
 * full AocsDocument or into a reduced PZ document. XML files are read with LINQ to XML into
 * articles, customers, bank accounts and KB documents. Most XML readers follow one pattern: check
 * the file exists, require exactly one record node, then read child values through the private
 * GetFirstElement helpers, which throw for a missing required child and return null for a missing
 * optional one. The class holds no fields, and ConvertToAocsDocument alone also reads the static
 * Settings values.
 */
using EvraTo_AtomStore;
using EvraTo_AtomStore.Custom_Objects;
using FuturitiOptimaConnect;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace CalsaVo
{
    class XmlParserService
    {
         public class Attachments
        {
            public string ArticleCode { get; set; }
            public List<Attachment> AttachmentList { get; set; }
        }

        public class Attachment
        {
            public string Name { get; set; }
            public string Content { get; set; }
        }

        #region Private Methods

        /// <summary>
        /// Maps the four supported input types to Aocs codes; for example SalesInvoice becomes FA
        /// and PurchaseRequest becomes FZ. A null input, or any enum value the switch does not
        /// list, falls through to the exception, so callers never get null back despite the
        /// nullable return type.
        /// </summary>
        private AocsDocument.DocumentTypes? GetDocumentType(ADocumentTypes? aDocumentType)
        {
            if (aDocumentType != null)
            {
                switch (aDocumentType.Value)
                {
                    case ADocumentTypes.InternalDocument:
                        return AocsDocument.DocumentTypes.PZ;
                    case ADocumentTypes.PurchaseRequest:
                        return AocsDocument.DocumentTypes.FZ;
                    case ADocumentTypes.RequestForPurchase:
                        return AocsDocument.DocumentTypes.ZK;
                    case ADocumentTypes.SalesInvoice:
                        return AocsDocument.DocumentTypes.FA;
                }
            }

            // Reached both for a null type and for an unmapped value. string.Format renders a null
            // argument as an empty string, so a missing type shows nothing after the colon.
            throw new Exception(string.Format("Brak lub nieprawidłowy typ dokumentu: {0}", aDocumentType));
        }

        #endregion Private Methods

        #region Public Methods

        /// <summary>
        /// Reads the whole file into memory and deserializes it as JSON into ADocument with default
        /// serializer settings. A missing file throws from File.ReadAllText. JSON that is the
        /// literal null yields null, which ConvertToAocsDocument passes straight back as null.
        /// </summary>
        public ADocument LoadFromFile(string fileName)
        {
            using (StringReader reader = new StringReader(File.ReadAllText(fileName)))
            {
                using (JsonReader jsonReader = new JsonTextReader(reader))
                {
                    JsonSerializer serializer = new JsonSerializer();
                    return serializer.Deserialize<ADocument>(jsonReader);
                }
            }
        }

        /// <summary>
        /// Builds the AocsDocument in stages. The object initializer copies the header and items,
        /// then the expiry check runs, then customer and recipient details are filled in place,
        /// then document attributes, and last the default price type for both parties. The type
        /// mapping runs inside the initializer, so an unsupported type throws before the expiry
        /// check is reached.
        /// </summary>
        public AocsDocument ConvertToAocsDocument(ADocument aDocument)
        {
            if (aDocument == null)
            {
                return null;
            }

            // Warehouse falls back to Settings.SalesOrderWarehouseCode when absent. Currency falls
            // back to the first item's currency: no header currency with items in EUR then PLN
            // gives EUR, and no items gives null. Each item's ElemNazwa is an empty string when
            // ItemNameFromErp is true, otherwise the article name. A null quantity becomes 0, and
            // a null item attribute list stays null. Kontrahent starts with only OptimaId, and the
            // steps below fill it in place.
            AocsDocument aocsDoc = new AocsDocument
            {
                DocumentType = GetDocumentType(aDocument.DocumentType),
                MagazynZrodlowy = aDocument.WarehouseCode == null ? Settings.SalesOrderWarehouseCode : aDocument.WarehouseCode,
                ItemsOnWholeWareshouse = false,
                OptimaDocumentBufor = aDocument.Buffor ? 1 : 0,
                NumerObcy = aDocument.DocumentNumber,
                OpisDok = aDocument.Description,
                FormaPlatnosci = aDocument.PaymentType,
                WalutaDok = aDocument.CurrencyCode == null ? (aDocument.DocumentItems != null && aDocument.DocumentItems.Count > 0 ?
                                                              aDocument.DocumentItems.FirstOrDefault().CurrencyCode : null)
                             : aDocument.CurrencyCode,
                Kontrahent = new AocsCustomer { OptimaId = aDocument.CustomerId },
                dokumentOdNetto = aDocument.DocumentFromNet,
                DataKursu = aDocument.DateCourse,
                Atrybuty = new List<AocsAttribute>(),
                NumeratorSeria = aDocument.DocumentSerial,
                Elementy = aDocument.DocumentItems != null ? aDocument.DocumentItems.Select(i => new AocsDocumentElement
                {
                    Kod = i.ArticleCode,
                    EdycjaNazwy = true,
                    Nazwa = i.ArticleName,
                    EAN = i.ArticleEan,
                    ElemNazwa = i.ItemNameFromErp ? "" : i.ArticleName,
                    Atrybuty = i.AttributeList != null ? i.AttributeList.Select(ia => new AocsAttribute { Kod = ia.AttributeCode, Wartosc = ia.AttributeValue }).ToList() : null,
                    ElemWaluta = i.CurrencyCode,
                    ElemCena = i.Price,
                    ElemIlosc = i.Quantity != null ? Convert.ToDouble(i.Quantity.Value) : 0,
                    ElemJednostka = i.Unit,
                    Jednostka = i.Unit,
                    Opis = i.ItemDescription,
                    Stawka = i.StawkaVat,
                    FlagaVAT = i.VatFlag != null ? (AocsVatFlag?)(i.VatFlag) : null
                }).ToList()
                : null
            };

            // Taken once, so the comparison and the error message show the same local time.
            DateTime now = DateTime.Now;

            if (aDocument.ExpireDate != null)
            {
                // The test is strictly less than, so an ExpireDate equal to now still passes. A
                // null ExpireDate skips the check entirely.
                if (aDocument.ExpireDate < now)
                {
                    throw new Exception($"Plik stracił ważność - ExpireDate: {aDocument.ExpireDate} Now: {now}");
                }
            }

            // Customer details are copied only when a nested Customer block exists. Without it,
            // Kontrahent carries just the OptimaId taken from the top-level CustomerId.
            if (aDocument.Customer != null)
            {
                aocsDoc.Kontrahent.Dodatkowe = aDocument.Customer.Address2;
                aocsDoc.Kontrahent.NrLokalu = aDocument.Customer.ApartmentNumber;
                aocsDoc.Kontrahent.NrDomu = aDocument.Customer.BuildingNumber;
                aocsDoc.Kontrahent.Miasto = aDocument.Customer.City;
                aocsDoc.Kontrahent.KrajISO = aDocument.Customer.CountryISO;
                aocsDoc.Kontrahent.Kraj = aDocument.Customer.Country;
                aocsDoc.Kontrahent.Akronim = aDocument.Customer.CustomerCode;
                // Replaces the OptimaId set from aDocument.CustomerId in the initializer, so the
                // nested Customer's id takes precedence.
                aocsDoc.Kontrahent.OptimaId = aDocument.Customer.CustomerId;
                aocsDoc.Kontrahent.Nazwa1 = aDocument.Customer.CustomerName1;
                aocsDoc.Kontrahent.Nazwa2 = aDocument.Customer.CustomerName2;
                aocsDoc.Kontrahent.Nazwa3 = aDocument.Customer.CustomerName3;
                aocsDoc.Kontrahent.NipAuto = aDocument.Customer.CustomerNIP;
                aocsDoc.Kontrahent.NipPrzedrostek = aDocument.Customer.CustomerNIPPrefix;
                aocsDoc.Kontrahent.REGON = aDocument.Customer.CustomerREGON;
                aocsDoc.Kontrahent.Email = aDocument.Customer.Email;
                aocsDoc.Kontrahent.Fax = aDocument.Customer.Fax;
                aocsDoc.Kontrahent.TelefonSMS = aDocument.Customer.GSM;
                aocsDoc.Kontrahent.FormaPlatnosci = aDocument.Customer.PaymentFormName;
                aocsDoc.Kontrahent.Telefon = aDocument.Customer.PhoneNumber1;
                aocsDoc.Kontrahent.Telefon2 = aDocument.Customer.PhoneNumber2;
                aocsDoc.Kontrahent.Poczta = aDocument.Customer.PostName;
                aocsDoc.Kontrahent.Ulica = aDocument.Customer.Street;
                aocsDoc.Kontrahent.KodPocztowyZKreska = aDocument.Customer.ZipCode;
                aocsDoc.Kontrahent.ExportInt = aDocument.Customer.ExportInt;
                aocsDoc.Kontrahent.DomyslnyKodTransakcji = aDocument.Customer.DefaultTransactionCode;
                aocsDoc.Kontrahent.Jednorazowy = aDocument.Customer.OneTimeContractor;
                // The customer currency follows the document currency resolved in the initializer,
                // including the first-item fallback.
                aocsDoc.Kontrahent.Waluta = aocsDoc.WalutaDok;


                // With SetPodmiotGospodarczyByNIP on, the business-entity flag is derived from the
                // tax number. A non-blank NIP gives true, while null, empty or whitespace gives
                // false; for example " " gives false. With the setting off, the flag keeps the
                // value AocsCustomer was created with.
                if (Settings.SetPodmiotGospodarczyByNIP)
                {
                    if (aocsDoc.Kontrahent.NipAuto != null)
                    {
                        if (string.IsNullOrWhiteSpace(aocsDoc.Kontrahent.NipAuto))
                        {
                            aocsDoc.Kontrahent.PodmiotGospodarczyBool = false;
                        }
                        else
                        {
                            aocsDoc.Kontrahent.PodmiotGospodarczyBool = true;
                        }
                    }
                    else
                    {
                        aocsDoc.Kontrahent.PodmiotGospodarczyBool = false;
                    }
                }

                // The returned object replaces Kontrahent. It runs after the entity flag and
                // currency are set, so those values are what it receives.
                aocsDoc.Kontrahent = AocsCustomerService.FixCustomerDataWithoutSplitWholeWords(aocsDoc.Kontrahent, true);

                // A separate recipient is filled from CustomerRecipient with the same field
                // mapping as the customer, except that no currency is copied to it.
                if (aDocument.CustomerRecipient != null)
                {
                    aocsDoc.KontrahentOdbiorca = new AocsCustomer();
                    aocsDoc.KontrahentOdbiorca.Dodatkowe = aDocument.CustomerRecipient.Address2;
                    aocsDoc.KontrahentOdbiorca.NrLokalu = aDocument.CustomerRecipient.ApartmentNumber;
                    aocsDoc.KontrahentOdbiorca.NrDomu = aDocument.CustomerRecipient.BuildingNumber;
                    aocsDoc.KontrahentOdbiorca.Miasto = aDocument.CustomerRecipient.City;
                    aocsDoc.KontrahentOdbiorca.KrajISO = aDocument.CustomerRecipient.CountryISO;
                    aocsDoc.KontrahentOdbiorca.Kraj = aDocument.CustomerRecipient.Country;
                    aocsDoc.KontrahentOdbiorca.Akronim = aDocument.CustomerRecipient.CustomerCode;
                    aocsDoc.KontrahentOdbiorca.OptimaId = aDocument.CustomerRecipient.CustomerId;
                    aocsDoc.KontrahentOdbiorca.Nazwa1 = aDocument.CustomerRecipient.CustomerName1;
                    aocsDoc.KontrahentOdbiorca.Nazwa2 = aDocument.CustomerRecipient.CustomerName2;
                    aocsDoc.KontrahentOdbiorca.Nazwa3 = aDocument.CustomerRecipient.CustomerName3;
                    aocsDoc.KontrahentOdbiorca.NipAuto = aDocument.CustomerRecipient.CustomerNIP;
                    aocsDoc.KontrahentOdbiorca.NipPrzedrostek = aDocument.CustomerRecipient.CustomerNIPPrefix;
                    aocsDoc.KontrahentOdbiorca.REGON = aDocument.CustomerRecipient.CustomerREGON;
                    aocsDoc.KontrahentOdbiorca.Email = aDocument.CustomerRecipient.Email;
                    aocsDoc.KontrahentOdbiorca.Fax = aDocument.CustomerRecipient.Fax;
                    aocsDoc.KontrahentOdbiorca.TelefonSMS = aDocument.CustomerRecipient.GSM;
                    aocsDoc.KontrahentOdbiorca.FormaPlatnosci = aDocument.CustomerRecipient.PaymentFormName;
                    aocsDoc.KontrahentOdbiorca.Telefon = aDocument.CustomerRecipient.PhoneNumber1;
                    aocsDoc.KontrahentOdbiorca.Telefon2 = aDocument.CustomerRecipient.PhoneNumber2;
                    aocsDoc.KontrahentOdbiorca.Poczta = aDocument.CustomerRecipient.PostName;
                    aocsDoc.KontrahentOdbiorca.Ulica = aDocument.CustomerRecipient.Street;
                    aocsDoc.KontrahentOdbiorca.KodPocztowyZKreska = aDocument.CustomerRecipient.ZipCode;
                    aocsDoc.KontrahentOdbiorca.ExportInt = aDocument.CustomerRecipient.ExportInt;
                    aocsDoc.KontrahentOdbiorca.DomyslnyKodTransakcji = aDocument.CustomerRecipient.DefaultTransactionCode;
                    aocsDoc.KontrahentOdbiorca.Jednorazowy = aDocument.CustomerRecipient.OneTimeContractor;



                    // Same NIP rule as for the customer, applied to the recipient's own tax
                    // number.
                    if (Settings.SetPodmiotGospodarczyByNIP)
                    {
                        if (aocsDoc.KontrahentOdbiorca.NipAuto != null)
                        {
                            if (string.IsNullOrWhiteSpace(aocsDoc.KontrahentOdbiorca.NipAuto))
                            {
                                aocsDoc.KontrahentOdbiorca.PodmiotGospodarczyBool = false;
                            }
                            else
                            {
                                aocsDoc.KontrahentOdbiorca.PodmiotGospodarczyBool = true;
                            }
                        }
                        else
                        {
                            aocsDoc.KontrahentOdbiorca.PodmiotGospodarczyBool = false;
                        }
                    }

                    aocsDoc.KontrahentOdbiorca = AocsCustomerService.FixCustomerDataWithoutSplitWholeWords(aocsDoc.KontrahentOdbiorca, true);
                }
                else
                {
                    // Without a separate recipient, the recipient is the same object as the
                    // customer. The price-type steps below then set CenaDomyslnaId on that one
                    // object twice, with the same value both times.
                    aocsDoc.KontrahentOdbiorca = aocsDoc.Kontrahent;
                }
            }

            // Attributes replace the initializer's empty list only when at least one exists.
            // Otherwise Atrybuty stays an empty list rather than null.
            if (aDocument.AttributeList != null && aDocument.AttributeList.Count > 0)
            {
                aocsDoc.Atrybuty = aDocument.AttributeList.Select(aa => new AocsAttribute { Kod = aa.AttributeCode, Wartosc = aa.AttributeValue }).ToList();
            }

            // Kontrahent is always non-null here because the object initializer creates it.
            // KontrahentOdbiorca, however, is only assigned when aDocument.Customer is present, so
            // without a Customer no recipient price type is set below.
            if (aocsDoc.Kontrahent.PodmiotGospodarczyBool)
            {
                // A business-entity customer gets DefaultNotDetalPriceTypeId, and any other
                // customer gets DefaultDetalPriceTypeId. When the matching setting is null,
                // CenaDomyslnaId is left as it was.
                if (Settings.DefaultNotDetalPriceTypeId != null)
                {
                    aocsDoc.Kontrahent.CenaDomyslnaId = Settings.DefaultNotDetalPriceTypeId.Value;
                }
            }
            else
            {
                if (Settings.DefaultDetalPriceTypeId != null)
                {
                    aocsDoc.Kontrahent.CenaDomyslnaId = Settings.DefaultDetalPriceTypeId.Value;
                }
            }



            // Applies the same price-type choice to the recipient. The null tests in both branches
            // keep a missing recipient from reaching either assignment.
            if (aocsDoc.KontrahentOdbiorca != null && aocsDoc.KontrahentOdbiorca.PodmiotGospodarczyBool)
            {
                if (Settings.DefaultNotDetalPriceTypeId != null)
                {
                    aocsDoc.KontrahentOdbiorca.CenaDomyslnaId = Settings.DefaultNotDetalPriceTypeId.Value;
                }
            }
            else if (aocsDoc.KontrahentOdbiorca != null)
            {
                if (Settings.DefaultDetalPriceTypeId != null)
                {
                    aocsDoc.KontrahentOdbiorca.CenaDomyslnaId = Settings.DefaultDetalPriceTypeId.Value;
                }
            }

            return aocsDoc;
        }

        /// <summary>
        /// Reads the same JSON shape as LoadFromFile but builds a reduced document. The type is
        /// always PZ whatever DocumentType says, and ItemsOnWholeWareshouse is true. The warehouse
        /// is taken as given, with no Settings fallback. No items, currency, expiry check or price
        /// types are set.
        /// </summary>
        public AocsDocument ParseWZMAG(string fileName)
        {
            using (StringReader reader = new StringReader(File.ReadAllText(fileName)))
            {
                using (JsonReader jsonReader = new JsonTextReader(reader))
                {
                    JsonSerializer serializer = new JsonSerializer();
                    var document = serializer.Deserialize<ADocument>(jsonReader);

                    if (document != null)
                    {
                        AocsDocument aocsDoc = new AocsDocument
                        {
                            DocumentType = AocsDocument.DocumentTypes.PZ,
                            MagazynZrodlowy = document.WarehouseCode,
                            ItemsOnWholeWareshouse = true,
                            OptimaDocumentBufor = document.Buffor ? 1 : 0,
                            Kontrahent = new AocsCustomer { OptimaId = document.CustomerId },
                            Atrybuty = new List<AocsAttribute>()
                        };

                        // Copies fewer customer fields than ConvertToAocsDocument: no transaction
                        // code, no one-time flag and no NIP-based entity flag. The recipient
                        // becomes the same object as the customer. Without a Customer block,
                        // KontrahentOdbiorca stays unset.
                        if (document.Customer != null)
                        {
                            aocsDoc.Kontrahent.Dodatkowe = document.Customer.Address2;
                            aocsDoc.Kontrahent.NrLokalu = document.Customer.ApartmentNumber;
                            aocsDoc.Kontrahent.NrDomu = document.Customer.BuildingNumber;
                            aocsDoc.Kontrahent.Miasto = document.Customer.City;
                            aocsDoc.Kontrahent.Akronim = document.Customer.CustomerCode;
                            aocsDoc.Kontrahent.KrajISO = document.Customer.CountryISO;
                            aocsDoc.Kontrahent.Kraj = document.Customer.Country;
                            aocsDoc.Kontrahent.OptimaId = document.Customer.CustomerId;
                            aocsDoc.Kontrahent.Nazwa1 = document.Customer.CustomerName1;
                            aocsDoc.Kontrahent.Nazwa2 = document.Customer.CustomerName2;
                            aocsDoc.Kontrahent.Nazwa3 = document.Customer.CustomerName3;
                            aocsDoc.Kontrahent.NipAuto = document.Customer.CustomerNIP;
                            aocsDoc.Kontrahent.NipPrzedrostek = document.Customer.CustomerNIPPrefix;
                            aocsDoc.Kontrahent.REGON = document.Customer.CustomerREGON;
                            aocsDoc.Kontrahent.Email = document.Customer.Email;
                            aocsDoc.Kontrahent.Fax = document.Customer.Fax;
                            aocsDoc.Kontrahent.TelefonSMS = document.Customer.GSM;
                            aocsDoc.Kontrahent.FormaPlatnosci = document.Customer.PaymentFormName;
                            aocsDoc.Kontrahent.Telefon = document.Customer.PhoneNumber1;
                            aocsDoc.Kontrahent.Telefon2 = document.Customer.PhoneNumber2;
                            aocsDoc.Kontrahent.Poczta = document.Customer.PostName;
                            aocsDoc.Kontrahent.Ulica = document.Customer.Street;
                            aocsDoc.Kontrahent.KodPocztowyZKreska = document.Customer.ZipCode;
                            aocsDoc.Kontrahent.ExportInt = document.Customer.ExportInt;
                            aocsDoc.KontrahentOdbiorca = aocsDoc.Kontrahent;
                        }

                        // Same rule as in ConvertToAocsDocument: the empty attribute list is
                        // replaced only when the input has at least one attribute.
                        if (document.AttributeList != null && document.AttributeList.Count > 0)
                        {
                            aocsDoc.Atrybuty = document.AttributeList.Select(aa => new AocsAttribute { Kod = aa.AttributeCode, Wartosc = aa.AttributeValue }).ToList();
                        }

                        return aocsDoc;
                    }
                }
            }
            // Reached only when the JSON deserializes to null.
            return null;
        }

        /// <summary>
        /// Reads one new article from an XML file whose root contains exactly one item element.
        /// akronim, symbol, ean, name, desc, group, vat, weight, mainUnit and type are required,
        /// and a missing one throws with that element name. Producer and supplier fields are
        /// optional and become null when absent.
        /// </summary>
        public AocsArticle ParseArticleXml(string fileName)
        {
            if (!File.Exists(fileName))
            {
                throw new Exception(String.Format("Nie znaleziono pliku do wczytania w lokalizacji: '{0}'", fileName));
            }

            // Descendants finds item nodes at any depth under the root, so an item nested inside
            // another item counts as a second one.
            IEnumerable<XElement> itemList = XDocument.Load(fileName).Root.Descendants("item");

            if (itemList == null || itemList.Count() == 0)
            {
                throw new Exception(String.Format("Nie znaleziono elementu towaru w węźle: '{0}'", "item"));
            }

            // More than one item is rejected instead of taking the first.
            if (itemList.Count() > 1)
            {
                throw new Exception("Plik zawiera więcej niż jeden towar");
            }

            XElement item = itemList.FirstOrDefault();

            AocsArticle article = new AocsArticle();
            article.Kod = GetFirstElementValue(item, "akronim", true);
            article.NumerKatalogowy = GetFirstElementValue(item, "symbol", true);
            article.EAN = GetFirstElementValue(item, "ean", true);
            article.Nazwa = GetFirstElementValue(item, "name", true);
            article.Opis = GetFirstElementValue(item, "desc", true);
            article.GrupaPelnaSciezka = GetFirstElementValue(item, "group", true);
            article.ProducentKod = GetFirstElementValue(item, "producer", false);
            article.DostawcaKod = GetFirstElementValue(item, "supplier", false);
            article.DostawcaAkronim = GetFirstElementValue(item, "supplier_code", false);
            article.ProducentAkronim = GetFirstElementValue(item, "producer_code", false);
            // Prices come from a prices block of price entries, each of which requires name and
            // value. When the block is absent, a single optional price and priceName pair on the
            // item is used instead.
            XElement pricesElement = GetFirstElement(item, "prices", false);

            if (pricesElement != null)
            {
                article.ArticlePriceList = new List<AocsArticlePrice>();
                // Picks up price elements at any depth under prices. A value that fails pl-PL
                // parsing becomes null rather than throwing, because the decimal helper uses
                // TryParse.
                foreach (XElement priceElement in pricesElement.Descendants("price"))
                {
                    string priceName = GetFirstElementValue(priceElement, "name", true);
                    decimal? value = GetFirstElementValueDecimal(priceElement, "value", true);

                    article.ArticlePriceList.Add(new AocsArticlePrice { PriceName = priceName, Value = value });
                }
            }
            else
            {
                // The fallback pair is kept only when the value parses and priceName is non-blank.
                // For example, price 12,50 with an empty priceName adds nothing and leaves
                // ArticlePriceList unset.
                decimal? value = GetFirstElementValueDecimal(item, "price", false);
                string priceName = GetFirstElementValue(item, "priceName", false);

                if (value != null && !String.IsNullOrWhiteSpace(priceName))
                {
                    article.ArticlePriceList = new List<AocsArticlePrice>();
                    article.ArticlePriceList.Add(new AocsArticlePrice { PriceName = priceName, Value = value });
                }
            }

            // Both VAT rates come from the one vat element. The element is required, but its text
            // can still fail to parse; the cast of the resulting null then throws
            // InvalidOperationException. The same holds for weight on the next lines.
            article.VATspr = (decimal)GetFirstElementValueDecimal(item, "vat", true);
            article.VATzak = (decimal)GetFirstElementValueDecimal(item, "vat", true);
            // The parsed decimal weight is narrowed to double for WagaKG.
            article.WagaKG = (double)GetFirstElementValueDecimal(item, "weight", true);
            article.Jednostka = GetFirstElementValue(item, "mainUnit", true);
            XElement attributeElement = GetFirstElement(item, "attributes", false);

            if (attributeElement != null)
            {
                article.Atrybuty = new List<AocsAttribute>();
                // Every descendant of attributes becomes one attribute named after the element,
                // with the element's full text as its value; <colour>red</colour> gives (colour,
                // red). Nested elements are visited too, and a parent's Value includes all of its
                // children's text.
                foreach (XElement atr in attributeElement.Descendants())
                {
                    article.Atrybuty.Add(new AocsAttribute(atr.Name.ToString(), atr.Value));
                }
            }

            // type is required. .Value on the result throws InvalidOperationException when the
            // text is not an integer, before the range check below runs.
            int type = GetFirstElementValueInt(item, "type", true).Value;

            if (type != 1 && type != 2)
            {
                throw new Exception("Nieprawidłowa wartość w polu 'type', dopuszczalne wartośći to 1 - towar lub 2 - usługa");
            }
            // 1 maps to Article and 2 to Service; any other integer was rejected just above.
            article.articleType = type == 1 ? AocsArticleTypes.Article : AocsArticleTypes.Service;

            return article;
        }

        /// <summary>
        /// Applies the same file and single-item rules as ParseArticleXml, but only akronim is
        /// required and every other field may be absent. Missing numeric fields get -1 instead of
        /// throwing. A missing type leaves articleType at its default. Without a prices block,
        /// ArticlePriceList stays unset, because there is no single-price fallback here.
        /// </summary>
        public AocsArticle ParseEditArticleXml(string fileName)
        {
            if (!File.Exists(fileName))
            {
                throw new Exception(String.Format("Nie znaleziono pliku do wczytania w lokalizacji: '{0}'", fileName));
            }

            IEnumerable<XElement> itemList = XDocument.Load(fileName).Root.Descendants("item");

            if (itemList == null || itemList.Count() == 0)
            {
                throw new Exception(String.Format("Nie znaleziono elementu towaru w węźle: '{0}'", "item"));
            }

            if (itemList.Count() > 1)
            {
                throw new Exception("Plik zawiera więcej niż jeden towar");
            }

            XElement item = itemList.FirstOrDefault();

            AocsArticle article = new AocsArticle();
            article.Kod = GetFirstElementValue(item, "akronim", true);
            article.NumerKatalogowy = GetFirstElementValue(item, "symbol", false);
            article.EAN = GetFirstElementValue(item, "ean", false);
            article.Nazwa = GetFirstElementValue(item, "name", false);
            article.Opis = GetFirstElementValue(item, "desc", false);
            article.GrupaPelnaSciezka = GetFirstElementValue(item, "group", false);
            article.ProducentKod = GetFirstElementValue(item, "producer", false);
            article.DostawcaKod = GetFirstElementValue(item, "supplier", false);
            article.DostawcaAkronim = GetFirstElementValue(item, "supplier_code", false);
            article.ProducentAkronim = GetFirstElementValue(item, "producer_code", false);
            XElement pricesElement = GetFirstElement(item, "prices", false);

            if (pricesElement != null)
            {
                article.ArticlePriceList = new List<AocsArticlePrice>();
                foreach (XElement priceElement in pricesElement.Descendants("price"))
                {
                    string priceName = GetFirstElementValue(priceElement, "name", true);
                    decimal? value = GetFirstElementValueDecimal(priceElement, "value", true);

                    article.ArticlePriceList.Add(new AocsArticlePrice { PriceName = priceName, Value = value });
                }
            }

            // A missing or unparsable vat gives -1 for both rates; <vat>abc</vat> also yields -1.
            article.VATspr = GetFirstElementValueDecimal(item, "vat", false) ?? decimal.MinusOne;
            article.VATzak = GetFirstElementValueDecimal(item, "vat", false) ?? decimal.MinusOne;           
            decimal? weight = GetFirstElementValueDecimal(item, "weight", false);
            // An absent or unparsable weight gives -1; otherwise the decimal is narrowed to
            // double.
            article.WagaKG = weight == null ? -1 : (double)weight.Value;
            article.Jednostka = GetFirstElementValue(item, "mainUnit", false);
            XElement attributeElement = GetFirstElement(item, "attributes", false);

            if (attributeElement != null)
            {
                article.Atrybuty = new List<AocsAttribute>();
                foreach (XElement atr in attributeElement.Descendants())
                {
                    article.Atrybuty.Add(new AocsAttribute(atr.Name.ToString(), atr.Value));
                }
            }

            // type is optional here. Non-integer text also gives null, so such a value is skipped
            // rather than rejected.
            int? type = GetFirstElementValueInt(item, "type", false);

            if (type != null)
            {
                if (type != 1 && type != 2)
                {
                    throw new Exception("Nieprawidłowa wartość w polu 'type', dopuszczalne wartośći to 1 - towar lub 2 - usługa");
                }
                article.articleType = type == 1 ? AocsArticleTypes.Article : AocsArticleTypes.Service;
            }

            return article;
        }

        /// <summary>
        /// Reads any number of articles from an Articles root holding Article children, using
        /// PascalCase element names unlike the item-based readers. Missing text fields become empty
        /// strings instead of null. With no Article elements the result is an empty list. A root
        /// with another name makes Element return null, and the chain then throws
        /// NullReferenceException.
        /// </summary>
        public List<AocsArticle> ParseSaveArticleXml(string fileName)
        {
            if (!File.Exists(fileName))
            {
                throw new Exception(String.Format("Nie znaleziono pliku do wczytania w lokalizacji: '{0}'", fileName));
            }

            // articleType is Article when Type is absent, blank or "1" after trimming, and Service
            // for any other text, such as "2" or "x". Vat and Weight fall back to -1 when absent
            // or unparsable. Each price needs a Value: dots become commas before the pl-PL parse,
            // so "12.50" reads as 12.50, and non-numeric text throws. A Prices, Attributes or
            // Attachments block without children yields an empty list, and only a missing block
            // yields null.
            return XDocument.Load(fileName)
                .Element("Articles")
                .Elements("Article")
                .Select(art => new AocsArticle
                {
                    Kod = art.Element("Code") == null ? String.Empty : art.Element("Code").Value,
                    Nazwa = art.Element("Name") == null ? String.Empty : art.Element("Name").Value,
                    NumerKatalogowy = art.Element("Symbol") == null ? String.Empty : art.Element("Symbol").Value,
                    EAN = art.Element("EAN") == null ? String.Empty : art.Element("EAN").Value,
                    ProducentAkronim = art.Element("Producer") == null ? String.Empty : art.Element("Producer").Value,
                    DostawcaAkronim = art.Element("Supplier") == null ? String.Empty : art.Element("Supplier").Value,
                    Opis = art.Element("Desc") == null ? String.Empty : art.Element("Desc").Value,
                    articleType = art.Element("Type") == null || String.IsNullOrWhiteSpace(art.Element("Type").Value) || art.Element("Type").Value.Trim() == "1" ? AocsArticleTypes.Article : AocsArticleTypes.Service,
                    VATspr = GetFirstElementValueDecimal(art, "Vat", false) ?? -1,
                    VATzak = GetFirstElementValueDecimal(art, "Vat", false) ?? -1,
                    Jednostka = art.Element("MainUnit") == null ? String.Empty : art.Element("MainUnit").Value,
                    WagaKG = GetFirstElementValueDecimal(art, "Weight", false) == null ? -1 : (double)GetFirstElementValueDecimal(art, "Weight", false),
                    ArticlePriceList = art.Element("Prices") == null || art.Element("Prices").Elements("Price") == null ? null :
                        art.Element("Prices").Elements("Price")
                            .Select(price => new AocsArticlePrice
                            {
                                PriceName = price.Element("Name") == null ? String.Empty : price.Element("Name").Value,
                                Value = decimal.Parse(price.Element("Value").Value.Replace(".", ","), new CultureInfo("pl-PL"))
                            })
                            .ToList(),
                    Atrybuty = art.Element("Attributes") == null || art.Element("Attributes").Elements("Attribute") == null ? null :
                        art.Element("Attributes").Elements("Attribute")
                            .Select(atr => new AocsAttribute
                            {
                                Kod = atr.Element("Name") == null ? String.Empty : atr.Element("Name").Value,
                                Wartosc = atr.Element("Value") == null ? String.Empty : atr.Element("Value").Value
                            })
                            .ToList(),
                    BinaryDatas = art.Element("Attachments") == null || art.Element("Attachments").Elements("Attachment") == null ? null :
                    art.Element("Attachments").Elements("Attachment")
                         .Select(att => new AocsBinaryData
                         {
                             Name = att.Element("Name") == null ? String.Empty : att.Element("Name").Value,
                             FileName = att.Element("Name") == null ? String.Empty : att.Element("Name").Value,
                             BinnaryDataArray = att.Element("Content") == null ? null : Convert.FromBase64String(att.Element("Content").Value),
                             LinkList = new List<AocsBinaryDataLink>
                             {
                                 new AocsBinaryDataLink
                                 {
                                     // Each attachment's Name fills both Name and FileName.
                                     // Content is Base64-decoded, and invalid Base64 throws
                                     // FormatException. Each attachment gets one link built from
                                     // the enclosing article's Code, which is empty when Code is
                                     // missing.
                                     ArticleCode = art.Element("Code") == null ? String.Empty : art.Element("Code").Value,
                                     LinkType     = AocsBinaryDataLinks_Types.Artykulu,
                                     FileMode =     AocsBinaryDataLinks_FileModes.WOptimie,
                                 }
                             }
                         }).ToList()
                }).ToList();
        }

        /// <summary>
        /// Reads exactly one BankAccount element and passes the owning customer's id back through
        /// the out parameter. CustomerId is required and must be an integer; the other fields are
        /// optional. IBAN and Default are integer flags where only 1 means true, so 0 or 2 give
        /// false. A missing or non-integer flag leaves the property at its default.
        /// </summary>
        public AocsBankAccount ParseAddEditCustomerBankAccXml(string fileName, out int customerId)
        {
            if (!File.Exists(fileName))
            {
                throw new Exception(String.Format("Nie znaleziono pliku do wczytania w lokalizacji: '{0}'", fileName));
            }

            IEnumerable<XElement> itemList = XDocument.Load(fileName).Root.Descendants("BankAccount");

            if (itemList == null || itemList.Count() == 0)
            {
                throw new Exception(String.Format("Nie znaleziono elementu w węźle: '{0}'", "BankAccount"));
            }

            if (itemList.Count() > 1)
            {
                throw new Exception("Plik zawiera więcej niż jeden rachunek");
            }

            XElement item = itemList.FirstOrDefault();

            AocsBankAccount bankAccount = new AocsBankAccount();
            int? tempCustomerId = GetFirstElementValueInt(item, "CustomerId", true);

            // Reached when CustomerId exists but is not an integer; a missing element has already
            // thrown inside the helper.
            if (tempCustomerId == null)
            {
                throw new Exception("Nie przekazano identyfikatora kontrahenta");
            }

            // The out parameter is assigned only here. Every earlier path exits by throwing, which
            // C# accepts without an assignment.
            customerId = tempCustomerId.Value;
            bankAccount.AccId = GetFirstElementValueInt(item, "AccId", false);
            bankAccount.BankAkronim = GetFirstElementValue(item, "BankCode", false);
            bankAccount.NrRachunku = GetFirstElementValue(item, "AccNo", false);
            bankAccount.Opis = GetFirstElementValue(item, "AccDescription", false);
            int? tempIban = GetFirstElementValueInt(item, "IBAN", false);

            if (tempIban != null)
            {
                bankAccount.IBAN = tempIban.Value == 1;
            }

            int? tempDefault = GetFirstElementValueInt(item, "Default", false);

            if (tempDefault != null)
            {
                bankAccount.Domyslny = tempDefault.Value == 1;
            }

            return bankAccount;
        }

        /// <summary>
        /// With this overload, a customer without BusinessEntity keeps its default entity flag and
        /// the NIP is not consulted.
        /// </summary>
        public AocsCustomer ParseCustomerXml(string fileName)
        {
            return ParseCustomerXml(fileName, false);
        }

        /// <summary>
        /// Reads exactly one Customer element. CustomerCode and CustomerName1 are required, and the
        /// other text fields become null when absent. The IsArchive, Vat and BusinessEntity flags
        /// accept only 0 or 1 and throw on any other text.
        /// </summary>
        public AocsCustomer ParseCustomerXml(string fileName, bool setPodmioGospodarczyByNip)
        {
            if (!File.Exists(fileName))
            {
                throw new Exception(String.Format("Nie znaleziono pliku do wczytania w lokalizacji: '{0}'", fileName));
            }

            IEnumerable<XElement> itemList = XDocument.Load(fileName).Root.Descendants("Customer");

            if (itemList == null || itemList.Count() == 0)
            {
                throw new Exception(String.Format("Nie znaleziono danych kontrahenta w węźle: '{0}'", "Customer"));
            }

            if (itemList.Count() > 1)
            {
                throw new Exception("Plik zawiera więcej niż jednego kontrahenta");
            }

            XElement item = itemList.FirstOrDefault();

            AocsCustomer customer = new AocsCustomer();
            customer.Akronim = GetFirstElementValue(item, "CustomerCode", true);
            customer.Nazwa1 = GetFirstElementValue(item, "CustomerName1", true);
            customer.Nazwa2 = GetFirstElementValue(item, "CustomerName2", false);
            customer.Nazwa3 = GetFirstElementValue(item, "CustomerName3", false);
            customer.NipAuto = GetFirstElementValue(item, "CustomerNIP", false);
            customer.NipPrzedrostek = GetFirstElementValue(item, "CustomerNIPPrefix", false);
            customer.REGON = GetFirstElementValue(item, "CustomerREGON", false);
            customer.Miasto = GetFirstElementValue(item, "City", false);
            customer.Poczta = GetFirstElementValue(item, "PostName", false);
            customer.KodPocztowyZKreska = GetFirstElementValue(item, "ZipCode", false);
            customer.Ulica = GetFirstElementValue(item, "Street", false);
            customer.NrLokalu = GetFirstElementValue(item, "ApartmentNumber", false);
            customer.NrDomu = GetFirstElementValue(item, "BuildingNumber", false);
            customer.Dodatkowe = GetFirstElementValue(item, "Address2", false);
            customer.Fax = GetFirstElementValue(item, "Fax", false);
            customer.Telefon = GetFirstElementValue(item, "PhoneNumber1", false);
            customer.Telefon2 = GetFirstElementValue(item, "PhoneNumber2", false);
            customer.TelefonSMS = GetFirstElementValue(item, "GSM", false);
            customer.Email = GetFirstElementValue(item, "Email", false);
            bool? isArchive = GetFirstElementValueBool(item, "IsArchive", false);
            // Only an explicit 1 marks the customer inactive; an absent value and 0 both give 0.
            customer.Nieaktywny = isArchive == true ? 1 : 0;
            customer.FormaPlatnosci = GetFirstElementValue(item, "PaymentFormName", false);
            bool? isVat = GetFirstElementValueBool(item, "Vat", false);

            // PlatnikVat is set only when Vat is present, so an absent element leaves the
            // property's default.
            if (isVat != null)
            {
                customer.PlatnikVat = isVat.Value;
            }

            bool? businessEntity = GetFirstElementValueBool(item, "BusinessEntity", false);

            if (businessEntity != null)
            {
                customer.PodmiotGospodarczyBool = businessEntity.Value;
            }

            // The NIP rule applies only when requested and BusinessEntity is absent, so an
            // explicit 0 or 1 always wins. For example, BusinessEntity 0 with a filled NIP stays
            // false.
            if (setPodmioGospodarczyByNip && businessEntity == null)
            {
                if (customer.NipAuto != null)
                {
                    if (string.IsNullOrWhiteSpace(customer.NipAuto))
                    {
                        customer.PodmiotGospodarczyBool = false;
                    }
                    else
                    {
                        customer.PodmiotGospodarczyBool = true;
                    }
                }
                else
                {
                    customer.PodmiotGospodarczyBool = false;
                }
            }

            // Finds Attribute elements at any depth under Customer. Each must have Code and Value
            // children, or reading Element(...).Value throws NullReferenceException.
            IEnumerable<XElement> attributeList = item.Descendants("Attribute");

            if (attributeList != null && attributeList.Count() > 0)
            {
                List<AocsAttribute> atributeList = new List<AocsAttribute>();
                foreach (XElement attribue in attributeList)
                {
                    atributeList.Add(new AocsAttribute(attribue.Element("Code").Value, attribue.Element("Value").Value));
                }

                // Atrybuty is left unset when there are no attributes, rather than becoming an
                // empty list.
                if (atributeList.Count > 0)
                {
                    customer.Atrybuty = atributeList;
                }
            }

            return customer;
        }

        /// <summary>
        /// Reads the DocumentKB root into an AocsDocumentKB and returns the optional SettleDocument
        /// value through the out parameter. Fields are read with direct Element calls. The required
        /// fields are checked after the object is built, in the order customer code, type,
        /// direction, registry, amount, so the error names the first missing one in that order.
        /// </summary>
        public AocsDocumentKB ParseKbXml(string fileName, out string documentToSettle)
        {
            if (!File.Exists(fileName))
            {
                throw new Exception(String.Format("Nie znaleziono pliku do wczytania w lokalizacji: '{0}'", fileName));
            }

            // Elements on the XDocument sees only the root, so DocumentKB must be the root element
            // itself; a nested DocumentKB is not found.
            XElement item = XDocument.Load(fileName).Elements("DocumentKB").FirstOrDefault();

            if (item == null)
            {
                throw new Exception("Brak elementu DocumentKB");
            }

            // Direction "1" maps to Przychod and "-1" to Rozchod; any other value, or none, gives
            // None, which is rejected below. Amount is parsed under pl-PL after dots become
            // commas, so "150.75" gives 150.75. Date uses the current culture and defaults to
            // today. The file name is appended to the description: "Rent" in kb1.xml gives "Rent
            // kb1.xml".
            AocsDocumentKB aocsDocumentKB = new AocsDocumentKB
            {
                CategoryCode = item.Element("Category") == null ? null : item.Element("Category").Value,
                ContraAccount = item.Element("AccountNo") == null ? null : item.Element("AccountNo").Value,
                CustomerCode = item.Element("CustomerCode") == null ? null : item.Element("CustomerCode").Value,
                Direction = item.Element("Direction") == null ? DocumentKBDirection.None
                            : item.Element("Direction").Value == "1" ? DocumentKBDirection.Przychod
                            : item.Element("Direction").Value == "-1" ? DocumentKBDirection.Rozchod
                            : DocumentKBDirection.None,
                DocCurrency = item.Element("Currency") == null ? null : item.Element("Currency").Value,
                DocumentKBTypeString = item.Element("Type") == null ? null : item.Element("Type").Value,
                ForeignNumber = item.Element("ForeignNumber") == null ? null : item.Element("ForeignNumber").Value,
                Value = item.Element("Amount") == null ? Decimal.Zero : decimal.Parse(item.Element("Amount").Value.Replace(".", ","), new CultureInfo("pl-PL")),
                DocumentDate = item.Element("Date") == null || String.IsNullOrWhiteSpace(item.Element("Date").Value) ? System.DateTime.Today : System.DateTime.Parse(item.Element("Date").Value),
                DocDescription = item.Element("Description") == null ? Path.GetFileName(fileName) : item.Element("Description").Value + " " + Path.GetFileName(fileName),
                AccountCode = item.Element("Registry") == null ? null : item.Element("Registry").Value
            };

            // A blank SettleDocument is normalized to null, so callers need only a null test.
            documentToSettle = item.Element("SettleDocument") == null || String.IsNullOrWhiteSpace(item.Element("SettleDocument").Value) ? null : item.Element("SettleDocument").Value;

            if (String.IsNullOrWhiteSpace(aocsDocumentKB.CustomerCode))
            {
                throw new Exception("Brak kodu kontrahenta");
            }

            if (String.IsNullOrWhiteSpace(aocsDocumentKB.DocumentKBTypeString))
            {
                throw new Exception("Brak typu dokumentu");
            }

            if (aocsDocumentKB.Direction == DocumentKBDirection.None)
            {
                throw new Exception("Brak kierunku (przychód/rozchód)");
            }

            if (String.IsNullOrWhiteSpace(aocsDocumentKB.AccountCode))
            {
                throw new Exception("Brak kodu rejestru");
            }

            // Zero is rejected whether Amount was absent or given as 0; negative amounts pass.
            if (aocsDocumentKB.Value == Decimal.Zero)
            {
                throw new Exception("Nie przekazano kwoty");
            }

            return aocsDocumentKB;
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Returns the first direct child with the given name, never a deeper descendant. A null
        /// parent gives null even when required is true, so the required check guards only a
        /// missing child.
        /// </summary>
        private XElement GetFirstElement(XElement element, string elemntName, bool required)
        {
            if (element == null)
            {
                return null;
            }

            XElement firstElement = element.Element(elemntName);

            if (required && firstElement == null)
            {
                throw new Exception(String.Format("Nie znaleziono wymaganego elementu w pliku  Xml: '{0}'", elemntName));
            }

            return firstElement;
        }

        /// <summary>
        /// Returns the element's text, including the text of nested children. An optional missing
        /// child gives null, which the typed readers below treat as absent.
        /// </summary>
        private string GetFirstElementValue(XElement element, string elemntName, bool required)
        {
            XElement firstElement = GetFirstElement(element, elemntName, required);

            if (!required && firstElement == null)
            {
                return null;
            }

            return firstElement.Value;
        }

        /// <summary>
        /// Parses with NumberStyles.Any under pl-PL, where the decimal separator is a comma: "23"
        /// gives 23 and "12,5" gives 12.5. Text that fails to parse returns null, the same result
        /// as an absent element, so callers cannot tell the two apart.
        /// </summary>
        private decimal? GetFirstElementValueDecimal(XElement element, string elemntName, bool required)
        {
            string temp = GetFirstElementValue(element, elemntName, required);

            if (temp == null)
            {
                return null;
            }
            decimal tempDecimal;
            if (decimal.TryParse(temp, NumberStyles.Any, new CultureInfo("pl-PL"), out tempDecimal))
            {
                return tempDecimal;
            }

            return null;
        }

        /// <summary>
        /// Uses the current culture's integer parsing. Non-numeric or out-of-range text, such as
        /// "1.0", returns null rather than throwing.
        /// </summary>
        private int? GetFirstElementValueInt(XElement element, string elemntName, bool required)
        {
            string temp = GetFirstElementValue(element, elemntName, required);

            if (temp == null)
            {
                return null;
            }

            int tempInt;
            if (int.TryParse(temp, out tempInt))
            {
                return tempInt;
            }

            return null;
        }

        /// <summary>
        /// Accepts only the exact strings "1" and "0", with no trimming. "true", " 1" or "01" throw
        /// with the element name and value.
        /// </summary>
        private bool? GetFirstElementValueBool(XElement element, string elemntName, bool required)
        {
            string temp = GetFirstElementValue(element, elemntName, required);

            if (temp == null)
            {
                return null;
            }

            if (temp == "1")
            {
                return true;
            }
            else if (temp == "0")
            {
                return false;
            }

            throw new Exception(String.Format("Nieprawidłowa wartość logiczna w węźle '{0}', wartość: '{1}'. Dopuszcane wrtości to 0 lub 1", elemntName, temp));
        }
        #endregion Private Methods
    }
}

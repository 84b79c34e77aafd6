-- Stand-in for an Optima company database (SQLite, attached as schema cdn): the tables and
-- columns that the program's SQL reads, and what the connector stand-in keeps; *_Dane holds a
-- record's whole object as received (JSON). Laid with this seed when a company is first opened.
CREATE TABLE Kontrahenci (Knt_KntId INT PRIMARY KEY, Knt_Kod TEXT, Knt_Nip TEXT, Knt_Grupa TEXT, Knt_Dane TEXT);
CREATE TABLE KntRachunki (KRa_KRaId INT PRIMARY KEY, KRa_KntId INT, KRa_Domyslny INT, KRa_Dane TEXT);
CREATE TABLE Towary (Twr_TwrId INT PRIMARY KEY, Twr_Kod TEXT, Twr_EAN TEXT, Twr_Dane TEXT);
CREATE TABLE TraNag (TrN_TrNID INT PRIMARY KEY, TrN_TypDokumentu INT, TrN_Rodzaj INT, TrN_NumerPelny TEXT,
  TrN_NumerObcy TEXT, TrN_PodID INT, TrN_OdbID INT, TrN_FPlId INT, TrN_Bufor INT, TrN_NrListuPrzewozowego TEXT, TrN_Dane TEXT);
CREATE TABLE TraNagRelacje (TrR_TrRId INT PRIMARY KEY, TrR_TrNId INT, TrR_TrNTyp INT, TrR_FaId INT, TrR_FaTyp INT);
CREATE TABLE BnkRachunki (BRa_BRaID INT PRIMARY KEY, BRa_Akronim TEXT);
CREATE TABLE FormyPlatnosci (FPl_FPlId INT PRIMARY KEY, FPl_Nazwa TEXT, FPl_BRaId INT);
CREATE TABLE BnkRaporty (BRp_BRpID INT PRIMARY KEY, BRp_BRaID INT, BRp_Zamkniety INT);
CREATE TABLE BnkZapisy (BZp_BZpID INT PRIMARY KEY, BZp_BRpID INT, BZp_Numer TEXT, BZp_PodmiotID INT, BZp_Kierunek INT,
  BZp_Kwota DECIMAL, BZp_Opis TEXT, BZp_Dane TEXT);
CREATE TABLE BnkZdarzenia (BZd_BZdID INT PRIMARY KEY, BZd_DokumentTyp INT, BZd_DokumentID INT, BZd_Kierunek INT,
  BZd_PodmiotID INT, BZd_KwotaSys DECIMAL, BZd_Rozliczono DECIMAL);
CREATE TABLE BnkRozRelacje (BRR_BRRID INT PRIMARY KEY, BRR_BZdID INT, BRR_BZpID INT, BRR_Kwota DECIMAL);
CREATE TABLE VatNag (VaN_VaNID INT PRIMARY KEY, VaN_Dokument TEXT, VaN_Dane TEXT);
CREATE TABLE DefAtrybuty (DeA_DeAId INT PRIMARY KEY, DeA_Kod TEXT);
CREATE TABLE DokNag (DoN_DoNID INT PRIMARY KEY, DoN_Tytul TEXT, DoN_PodID INT);
CREATE TABLE DokRelacje (DoR_DoRId INT PRIMARY KEY, DoR_DokumentId INT, DoR_DokumentTyp INT, DoR_ParentId INT);
CREATE TABLE DaneBinarne (DAB_DABId INT PRIMARY KEY, DAB_DoNId INT, DAB_TwrId INT, DAB_Nazwa TEXT, DAB_Wartosc BLOB);

INSERT INTO BnkRachunki VALUES (1, 'KASA'), (2, 'BANK');
INSERT INTO FormyPlatnosci VALUES (1, 'gotówka', 1), (2, 'przelew', 2);
INSERT INTO BnkRaporty VALUES (1, 1, 0);
INSERT INTO DefAtrybuty VALUES (1, 'PLIK_XML');

-- Sample GDAT v3 database (stand-in for a file the GDAT program writes): only the tables and
-- columns QUAROTRO.Core's GDAT SQL and the Gdat.Data stand-in read. Every name is made up.
-- Build: sqlite3 sample-gdat.db < stubs/sample-gdat.sql
-- Numbers are partly stored as text, as GDAT often does.

CREATE TABLE Person (
    Id INTEGER PRIMARY KEY, PersonGuid TEXT, RelativeName TEXT, IsTreeAncestor INTEGER,
    Sex TEXT, BirthYear INTEGER, DeathYear INTEGER, DataSource INTEGER,
    ContactName TEXT, ContactEmail TEXT, ContactPhone TEXT, WikiTreeId TEXT, FamilySearchId TEXT,
    SurnameList TEXT);
CREATE TABLE Profiles (Id INTEGER PRIMARY KEY, Name TEXT, RelativeId INTEGER);
CREATE TABLE ProfileToRelative (
    ProfileId INTEGER, RelativeId INTEGER, DNAShared TEXT, LargestSegment TEXT, Segments TEXT,
    Relationship TEXT, Side TEXT, FamilyGroup TEXT);
CREATE TABLE ICWs (RelativeId1 INTEGER, RelativeId2 INTEGER, MatchSource INTEGER, cMs TEXT,
    NumSegments INTEGER, LargestSegment TEXT);
CREATE TABLE Matches (RelativeId1 INTEGER, RelativeId2 INTEGER, MatchSource INTEGER, Chr INTEGER,
    StartPoint TEXT, EndPoint TEXT, cMs TEXT, SNPs TEXT);
CREATE TABLE Ahnentafels (RelativeId INTEGER, Seq INTEGER, Name TEXT, Surname TEXT, StdSurname TEXT,
    Sex TEXT, BirthYear INTEGER, BirthPlace TEXT, DeathYear INTEGER, DeathPlace TEXT, GroupName TEXT);
CREATE TABLE AhnentafelPersons (OwnerPersonId INTEGER, AncestorPersonId INTEGER);
CREATE TABLE PersonCommonAncestor (PersonIdA INTEGER, PersonIdB INTEGER, AncestorPersonId INTEGER,
    Provider TEXT, GenerationA INTEGER, GenerationB INTEGER, IsMrca INTEGER, RelationshipLabel TEXT);
CREATE TABLE AncestorHub (Id INTEGER PRIMARY KEY, ProfileId INTEGER, AncestorPersonId INTEGER,
    Provider TEXT, MemberCount INTEGER, MinGeneration INTEGER, TopSharedCm TEXT);
CREATE TABLE AncestorHubMember (HubId INTEGER, PersonId INTEGER, ViaAncestorPersonId INTEGER,
    Generation INTEGER, SharedCm TEXT);
CREATE TABLE RelativeNotes (RelativeId INTEGER, DateCreated TEXT, DateUpdated TEXT, Text TEXT);
CREATE TABLE Sources (SourceCode INTEGER, SourceName TEXT);
CREATE TABLE MatchKeys (MatchKey TEXT, MatchName TEXT);
CREATE TABLE RelativeLinks (TheURL TEXT);

INSERT INTO Sources VALUES (1, 'FTDNA'), (2, 'Ancestry'), (3, 'MyHeritage');

-- Testers (1, 2), matches (3-12; 4 and 5 share one full name; 7 is "Peggy" to her family,
-- 8 is easily misspelt), tree ancestors (20-22).
INSERT INTO Person VALUES
 (1, 'guid-helga', 'Helga Marsh', 0, 'F', 1958, NULL, 1, 'Helga Marsh', 'helga.marsh@example.org', NULL, 'Marsh-118', NULL, 'Marsh, Quince; Fairweather'),
 (2, 'guid-owen', 'Owen Marsh', 0, 'M', 1961, NULL, 1, NULL, NULL, NULL, NULL, NULL, NULL),
 (3, 'guid-bart', 'Bartholomew Quince', 0, 'M', 1949, NULL, 1, NULL, 'bquince@example.org', NULL, NULL, 'LZ7-QQ1', NULL),
 (4, NULL, 'Cordelia Fairweather', 0, 'F', 1972, NULL, 2, NULL, NULL, NULL, NULL, NULL, NULL),
 (5, NULL, 'Cordelia Fairweather', 0, 'F', 1990, NULL, 3, NULL, NULL, NULL, NULL, NULL, NULL),
 (6, NULL, 'Thaddeus Pembrook', 0, 'M', 1965, NULL, 1, NULL, NULL, NULL, NULL, NULL, NULL),
 (7, NULL, 'Margaret Ellery', 0, 'F', 1955, NULL, 2, NULL, NULL, NULL, NULL, NULL, NULL),
 (8, NULL, 'Ignatius Wolcott', 0, 'M', 1968, NULL, 1, NULL, NULL, NULL, NULL, NULL, NULL),
 (9, NULL, 'Rosalind Thistlewood', 0, 'F', 1980, NULL, 3, NULL, NULL, NULL, NULL, NULL, NULL),
 (10, NULL, 'Ambrose Kettering', 0, 'M', 1952, NULL, 1, NULL, NULL, NULL, NULL, NULL, NULL),
 (11, NULL, 'Philippa Drummond', 0, 'F', 1977, NULL, 2, NULL, NULL, NULL, NULL, NULL, NULL),
 (12, NULL, 'Leopold Hargreave', 0, 'M', 1944, 2019, 1, NULL, NULL, NULL, NULL, NULL, NULL),
 (20, NULL, 'Josiah Quince', 1, 'M', 1820, 1889, NULL, NULL, NULL, NULL, NULL, NULL, NULL),
 (21, NULL, 'Hannah Wren', 1, 'F', 1824, 1901, NULL, NULL, NULL, NULL, NULL, NULL, NULL),
 (22, NULL, 'Elias Fairweather', 1, 'M', 1850, 1921, NULL, NULL, NULL, NULL, NULL, NULL, NULL);

INSERT INTO Profiles VALUES (1, 'Helga Marsh', 1), (2, 'Owen Marsh', 2);

INSERT INTO ProfileToRelative VALUES
 (1, 2, '2604.0', '280.1', '54', 'Brother', 'B', NULL),
 (1, 3, '210.5', '45.2', '9', '2nd cousin', 'P', 'Quince line'),
 (1, 7, '120.3', '30.0', '7', '2nd cousin once removed', 'P', 'Quince line'),
 (1, 4, '88.0', '22.1', '5', '3rd cousin', 'M', 'Fairweather line'),
 (1, 8, '55.0', '18.0', '4', '3rd cousin', 'B', NULL),
 (1, 5, '35.0', '12.0', '3', '4th cousin', 'M', 'Fairweather line'),
 (1, 9, '27.0', '11.5', '2', '4th cousin', '?', NULL),
 (1, 6, '15.5', '9.0', '2', 'Distant cousin', '?', NULL),
 (2, 1, '2604.0', '280.1', '54', 'Sister', 'B', NULL),
 (2, 3, '198.0', '41.0', '8', '2nd cousin', 'P', NULL),
 (2, 7, '101.2', '27.5', '6', '2nd cousin once removed', 'P', NULL),
 (2, 10, '64.0', '22.0', '4', '3rd cousin', 'M', NULL),
 (2, 11, '42.0', '14.0', '3', '4th cousin', '?', NULL);

INSERT INTO ICWs VALUES
 (3, 7, 1, '150.0', 6, '38.0'),
 (3, 8, 1, '40.0', 3, '16.0'),
 (7, 8, 1, '33.0', 2, '17.5'),
 (4, 5, 2, '200.0', 9, '51.0'),
 (3, 10, 1, '25.0', 2, '13.0'),
 (8, 12, 1, '20.0', 1, '20.0');

INSERT INTO Matches VALUES
 (1, 3, 1, 7, '12000000', '35000000', '30.5', '4500'),
 (1, 7, 1, 7, '20000000', '40000000', '25.0', '3800'),
 (1, 3, 1, 2, '50000000', '61000000', '14.0', '2100'),
 (1, 8, 1, 12, '5000000', '15000000', '18.0', '2100'),
 (1, 4, 2, 3, '100000000', '130000000', '40.2', '5200'),
 (2, 3, 1, 7, '14000000', '33000000', '28.0', '4000'),
 (2, 10, 1, 1, '50000000', '70000000', '22.0', '3000');

INSERT INTO Ahnentafels VALUES
 (3, 1, 'Bartholomew Quince', 'Quince', 'QUINCE', 'M', 1949, 'Millbrook, Dorset, England', NULL, NULL, 'Quince tree'),
 (3, 2, 'Walter Quince', 'Quince', 'QUINCE', 'M', 1920, 'Millbrook, Dorset, England', 1990, 'Millbrook, Dorset, England', 'Quince tree'),
 (3, 3, 'Edith Larkspur', 'Larkspur', 'LARKSPUR', 'F', 1922, 'Ashcombe, Devon, England', 2001, 'Millbrook, Dorset, England', 'Quince tree'),
 (3, 8, 'Josiah Quince', 'Quince', 'QUINCE', 'M', 1820, 'Ashcombe, Devon, England', 1889, 'Ashcombe, Devon, England', 'Quince tree'),
 (3, 9, 'Hannah Wren', 'Wren', 'WREN', 'F', 1824, 'Ashcombe, Devon, England', 1901, 'Ashcombe, Devon, England', 'Quince tree'),
 (7, 1, 'Margaret Ellery', 'Ellery', 'ELLERY', 'F', 1955, 'Exeter, Devon, England', NULL, NULL, 'Ellery tree'),
 (7, 4, 'Josiah Quince', 'Quince', 'QUINCE', 'M', 1820, 'Ashcombe, Devon, England', 1889, 'Ashcombe, Devon, England', 'Ellery tree'),
 (7, 5, 'Hannah Wren', 'Wren', 'WREN', 'F', 1824, 'Ashcombe, Devon, England', 1901, 'Ashcombe, Devon, England', 'Ellery tree'),
 (4, 1, 'Cordelia Fairweather', 'Fairweather', 'FAIRWEATHER', 'F', 1972, 'Penrith, Cumberland, England', NULL, NULL, 'Fairweather tree'),
 (4, 2, 'Elias Fairweather', 'Fairweather', 'FAIRWEATHER', 'M', 1850, 'Penrith, Cumberland, England', 1921, 'Keswick, Cumberland, England', 'Fairweather tree'),
 (4, 3, 'Mary Ashdown', 'Ashdown', 'ASHDOWN', 'F', 1852, 'Keswick, Cumberland, England', 1930, 'Keswick, Cumberland, England', 'Fairweather tree');

INSERT INTO AhnentafelPersons VALUES (3, 20), (3, 21), (7, 20), (7, 21), (4, 22), (5, 22);

INSERT INTO PersonCommonAncestor VALUES
 (3, 7, 20, 'ancestry', 3, 2, 1, 'second great-grandfather');

INSERT INTO AncestorHub VALUES
 (1, 1, 20, 'ancestry', 3, 2, '210.5'),
 (2, 1, 22, 'ancestry', 2, 2, '88.0');

INSERT INTO AncestorHubMember VALUES
 (1, 3, 20, 3, '210.5'),
 (1, 7, 20, 2, '120.3'),
 (1, 8, 21, 4, '55.0'),
 (2, 4, 22, 1, '88.0'),
 (2, 5, 22, 3, '35.0');

INSERT INTO RelativeNotes VALUES
 (3, '2024-03-01', '2024-05-02', 'Met Bartholomew Quince at the Millbrook reunion; his grandmother was Edith Larkspur.');

INSERT INTO MatchKeys VALUES ('FT-7731-QQ', 'B. Quince'), ('FT-8842-WW', 'I. Wolcott');
INSERT INTO RelativeLinks VALUES ('https://trees.example.org/quince-family-1820');

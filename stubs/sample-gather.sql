-- Sample Gather database (stand-in for a file the mobile Gather app writes): a kit at each of
-- Ancestry, FTDNA, MyHeritage, GEDmatch and 23andMe, in the tables and columns GatherStore reads.
-- Every name is made up. Build: sqlite3 sample-gather.db < stubs/sample-gather.sql

CREATE TABLE DNA_Kits (company TEXT, guid TEXT, name TEXT);
INSERT INTO DNA_Kits VALUES
 ('Ancestry', 'A-KIT-HELGA', 'Helga Marsh'),
 ('FTDNA', 'F100001', 'Owen Marsh'),
 ('MyHeritage', 'MH-KIT-1', 'Helga Marsh'),
 ('23andMe', 'P23-KIT', 'Owen Marsh');

-- Ancestry: matches, their profiles, shared matches and trees (A-M-01 and A-M-02 share Josiah
-- Quince and Hannah Wren; A-M-99 is a shared match who is not on the kit's list).
CREATE TABLE Ancestry_matchGroups (testGuid TEXT, matchGuid TEXT, matchTestDisplayName TEXT,
    subjectGender TEXT, sharedCentimorgans TEXT, longestSegmentCentimorgans TEXT, sharedSegment TEXT,
    maternal INTEGER, paternal INTEGER, note TEXT);
INSERT INTO Ancestry_matchGroups VALUES
 ('A-KIT-HELGA', 'A-M-01', 'B. Quince', 'M', '212.0', '44.0', '9', 0, 1, 'Met at the Millbrook reunion'),
 ('A-KIT-HELGA', 'A-M-02', 'M. Ellery', 'F', '118.0', '29.5', '7', 0, 1, NULL),
 ('A-KIT-HELGA', 'A-M-03', 'C. Fairweather', 'F', '86.0', '21.0', '5', 1, 0, NULL),
 ('A-KIT-HELGA', 'A-M-04', 'I. Wolcott', 'M', '52.0', '17.0', '4', 1, 1, NULL),
 ('A-KIT-HELGA', 'A-M-05', 'R. Thistlewood', 'F', '25.0', '11.0', '2', 0, 0, NULL);
CREATE TABLE Ancestry_MatchProfile (matchGuid TEXT, managedName TEXT, matchName TEXT, displayGender TEXT);
INSERT INTO Ancestry_MatchProfile VALUES
 ('A-M-01', NULL, 'Bartholomew Quince', 'Male'),
 ('A-M-02', 'Margaret Ellery', 'Peggy E', 'Female'),
 ('A-M-03', NULL, 'Cordelia Fairweather', 'Female'),
 ('A-M-04', NULL, 'Ignatius Wolcott', 'Male'),
 ('A-M-05', NULL, 'Rosalind Thistlewood', 'Female');
CREATE TABLE Ancestry_ICW (matchid TEXT, icwid TEXT, sharedCentimorgans TEXT, numSharedSegments INTEGER);
INSERT INTO Ancestry_ICW VALUES
 ('A-M-01', 'A-M-02', '150.0', 6),
 ('A-M-01', 'A-M-04', '38.0', 3),
 ('A-M-02', 'A-M-04', '31.0', 2),
 ('A-M-04', 'A-M-99', '20.0', 1);
CREATE TABLE Ancestry_matchTrees (matchid TEXT, relid TEXT, given TEXT, surname TEXT, birthdate TEXT,
    birthplace TEXT, deathdate TEXT, deathplace TEXT);
INSERT INTO Ancestry_matchTrees VALUES
 ('A-M-01', '1', 'Bartholomew', 'Quince', '1949', 'Millbrook, Dorset, England', NULL, NULL),
 ('A-M-01', '2', 'Walter', 'Quince', '12/3/1920', 'Millbrook, Dorset, England', '1990', 'Millbrook, Dorset, England'),
 ('A-M-01', '8', 'Josiah', 'Quince', '4/5/1820', 'Ashcombe, Devon, England', '1889', 'Ashcombe, Devon, England'),
 ('A-M-01', '9', 'Hannah', 'Wren', '1824', 'Ashcombe, Devon, England', '1901', 'Ashcombe, Devon, England'),
 ('A-M-02', '1', 'Margaret', 'Ellery', '1955', 'Exeter, Devon, England', NULL, NULL),
 ('A-M-02', '4', 'Josiah', 'Quince', '4/5/1820', 'Ashcombe, Devon, England', '1889', 'Ashcombe, Devon, England'),
 ('A-M-02', '5', 'Hannah', 'Wren', '2 Feb 1824', 'Ashcombe, Devon, England', '1901', 'Ashcombe, Devon, England'),
 ('A-M-GONE', '8', 'Silas', 'Quince', '1790', 'Ashcombe, Devon, England', '1850', 'Ashcombe, Devon, England');

-- FTDNA: matches, segments (p1/p2 in base pairs), shared matches (no cM).
CREATE TABLE FTDNA_Matches2 (eKit1 TEXT, eKit2 TEXT, Name TEXT, Female TEXT, totalCM TEXT,
    longestCentimorgans TEXT, Note TEXT, Email TEXT, familyTreeUrl TEXT, userSurnames TEXT);
INSERT INTO FTDNA_Matches2 VALUES
 ('F100001', 'F200002', 'Ambrose Kettering', '0', '64.0', '22.0', 'Kettering line, see letters', 'akettering@example.net', NULL, 'Kettering/Marsh'),
 ('F100001', 'F200003', 'Philippa Drummond', '1', '42.0', '14.0', NULL, NULL, 'https://trees.example.net/drummond-4411', 'Drummond'),
 ('F100001', 'F200004', 'Leopold Hargreave', '0', '21.5', '9.5', NULL, NULL, NULL, NULL);
CREATE TABLE FTDNA_Chromo2 (eKit1 TEXT, eKit2 TEXT, chromosome TEXT, p1 INTEGER, p2 INTEGER,
    cmfloat REAL, snpsI INTEGER);
INSERT INTO FTDNA_Chromo2 VALUES
 ('F100001', 'F200002', '1', 50000000, 70000000, 22.0, 3000),
 ('F100001', 'F200002', '5', 1000000, 9000000, 12.0, 1500),
 ('F100001', 'F200003', '1', 60000000, 80000000, 14.0, 1800);
CREATE TABLE FTDNA_ICW2 (eKitMatch1 TEXT, eKitMatch2 TEXT);
INSERT INTO FTDNA_ICW2 VALUES ('F200002', 'F200003'), ('F200002', 'F200004');

-- MyHeritage.
CREATE TABLE MH_Match (testid TEXT, matchid TEXT, name TEXT, gender TEXT, totalCM TEXT, largestCM TEXT,
    num_segments INTEGER, notes TEXT, person_url TEXT, tree_url TEXT);
INSERT INTO MH_Match VALUES
 ('MH-KIT-1', 'MH-M-1', 'Philippa Drummond', 'F', '40.5', '13.5', 3, NULL, 'https://people.example.net/p/drummond-88', NULL),
 ('MH-KIT-1', 'MH-M-2', 'Leopold Hargreave', 'M', '30.0', '10.0', 2, NULL, NULL, NULL);
CREATE TABLE MH_Chromo (guid1 TEXT, guid2 TEXT, chromosome TEXT, start INTEGER, end INTEGER, cm REAL, snps INTEGER);
INSERT INTO MH_Chromo VALUES ('MH-KIT-1', 'MH-M-1', '3', 20000000, 31000000, 13.5, 1600);
CREATE TABLE MH_ICW (id1 TEXT, id2 TEXT, totalCM TEXT, triSegments INTEGER);
INSERT INTO MH_ICW VALUES ('MH-M-1', 'MH-M-2', '15.0', 1);

-- GEDmatch: kit names live in GM_Kit.
CREATE TABLE GM_Kit (kit_num TEXT, name TEXT, sex TEXT, email TEXT, id_ged TEXT);
INSERT INTO GM_Kit VALUES
 ('GM1001', 'Helga Marsh', 'F', 'helga.marsh@example.org', NULL),
 ('GM2002', 'Thaddeus Pembrook', 'M', NULL, 'I4471'),
 ('GM2003', 'Rosalind Thistlewood', 'F', NULL, NULL);
CREATE TABLE GM_Match (kita TEXT, kitb TEXT, shared TEXT, largest TEXT);
INSERT INTO GM_Match VALUES ('GM1001', 'GM2002', '48.0', '16.0'), ('GM1001', 'GM2003', '33.0', '12.0');
CREATE TABLE GM_Segment (kita TEXT, kitb TEXT, chromosome TEXT, p1 INTEGER, p2 INTEGER, cm REAL, snps INTEGER);
INSERT INTO GM_Segment VALUES
 ('GM1001', 'GM2002', '9', 70000000, 90000000, 16.0, 2200),
 ('GM1001', 'GM2002', '11', 5000000, 12000000, 9.0, 1100);
CREATE TABLE GM_ICW (kita TEXT, kitb TEXT, totalCM TEXT);
INSERT INTO GM_ICW VALUES ('GM2002', 'GM2003', '19.0');

-- 23andMe: DNAShared is a fraction of the genome (x 7440 = cM).
CREATE TABLE MeAnd23W_Relatives (psid TEXT, ehid TEXT, Name TEXT, Sex TEXT, DNAShared TEXT,
    SegmentsShared TEXT, MaxSegmentLength TEXT, Notes TEXT, url TEXT);
INSERT INTO MeAnd23W_Relatives VALUES
 ('P23-KIT', 'E-01', 'Ambrose Kettering', 'M', '0.0090', '4', '21.0', NULL, NULL),
 ('P23-KIT', 'E-02', 'Philippa Drummond', 'F', '0.0055', '3', '13.0', 'Drummond cousin', 'https://you.example.net/p/e02');
CREATE TABLE MeAnd23W_FIANew (ShareID1 TEXT, ShareID TEXT, Chromosome TEXT, StartPoint INTEGER,
    EndPoint INTEGER, GeneticDistance REAL, SNPs INTEGER);
INSERT INTO MeAnd23W_FIANew VALUES ('P23-KIT', 'E-01', '1', 51000000, 69000000, 21.0, 2900);
CREATE TABLE MeAnd23W_ICW (id1 TEXT, id2 TEXT, totalCM TEXT);
INSERT INTO MeAnd23W_ICW VALUES ('E-01', 'E-02', '12.0');

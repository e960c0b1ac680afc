-- Tables of a project file, created by dbFacade.Open when the file is new.
CREATE TABLE refObject (ObjectCode INT PRIMARY KEY, ObjectName TEXT, ObjectType INT, ArhType INT);
CREATE TABLE refLink (ObjectMainCode INT, ObjectSubCode INT);
CREATE TABLE refObjectProp (ObjectCode INT, ObjectPropType INT, ObjectPropValueF DOUBLE, ObjectPropValueI INT, ObjectPropValueS TEXT, PRIMARY KEY (ObjectCode, ObjectPropType));
CREATE TABLE refPriborConn (PriborCode INT PRIMARY KEY, PriborType INT, PriborAddr INT, ProtType INT, ConnType INT, PortName TEXT, BaudRate INT, TelNum TEXT, ModemInit TEXT, IPAddr TEXT, IPPort INT, GPRSType INT, GPRSWait INT);
CREATE TABLE refProperty (PropCode INT PRIMARY KEY, ObjectCode INT, ObjectType INT, PropTypeCode INT, PropName TEXT, DateChange DATETIME, PropValueI INT, PropValueS TEXT, PropValueF DOUBLE);
CREATE TABLE refPropertyType (PropTypeCode INT PRIMARY KEY, ShortName TEXT, VarType INT, Report BOOL);
CREATE TABLE Items (ID INT PRIMARY KEY, Name TEXT, ShortName TEXT, LastTime DATETIME, LastLocalTime DATETIME);
CREATE TABLE Data (DataID INT PRIMARY KEY, ItemID INT, Time DATETIME, LocalTime DATETIME, Quality INT, Value DOUBLE);
CREATE TABLE DData (DataID INT PRIMARY KEY, ItemID INT, Time DATETIME, LocalTime DATETIME, Quality INT, Value DATETIME);
CREATE TABLE DataText (DataID INT PRIMARY KEY, ItemID INT, Time DATETIME, LocalTime DATETIME, Quality INT, Value TEXT);
CREATE TABLE TJournal (JournalID INT PRIMARY KEY, Time DATETIME, Message TEXT);
CREATE TABLE TPriborRasp (PriborCode INT, BeginTime DATETIME, EndTime DATETIME, Day1 BOOL, Day2 BOOL, Day3 BOOL, Day4 BOOL, Day5 BOOL, Day6 BOOL, Day7 BOOL, Arh0 BOOL, Arh1 BOOL, Arh2 BOOL, Arh3 BOOL, Arh4 BOOL, Arh5 BOOL, Arh6 BOOL, Arh7 BOOL, Arh8 BOOL, Arh9 BOOL, Arh10 BOOL, Arh11 BOOL);
CREATE INDEX DataItemTime ON Data (ItemID, Time);
CREATE INDEX DDataItemTime ON DData (ItemID, Time);
CREATE INDEX DataTextItemTime ON DataText (ItemID, Time);

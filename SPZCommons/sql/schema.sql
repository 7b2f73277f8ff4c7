-- The tables Connection's queries use. Loaded into an empty database (run.sh db_up).
-- settings<N> and log<N> are made by Connection.CheckSettingsTable for each server.

CREATE TABLE carresults (
  id            INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  plate         VARCHAR(20),
  dateInput     DATE,
  ticksInput    BIGINT NOT NULL DEFAULT 0,
  inputGate     VARCHAR(50),
  confidenceIn  DOUBLE,
  dateOutput    DATE,
  ticksOutput   BIGINT NOT NULL DEFAULT 0,
  outputGate    VARCHAR(50),
  confidenceOut DOUBLE,
  inList        INT,
  dayCount      INT,
  name          VARCHAR(255),
  company       VARCHAR(255),
  note          VARCHAR(255),
  customp0      VARCHAR(255),
  customp1      VARCHAR(255),
  customp2      VARCHAR(255),
  customp3      VARCHAR(255),
  customp4      VARCHAR(255),
  i1            VARCHAR(100),
  i2            VARCHAR(100),
  country       VARCHAR(100),
  speed         VARCHAR(100),
  plate2In      VARCHAR(15),
  plate2Out     VARCHAR(15)
);
CREATE TABLE carresults_mirror LIKE carresults;

CREATE TABLE carstoday              (id INT NOT NULL PRIMARY KEY);
CREATE TABLE carsemergency          (id INT NOT NULL PRIMARY KEY);
CREATE TABLE carswithoutoutput      (id INT NOT NULL PRIMARY KEY);
CREATE TABLE carswithoutmergeinput  (id INT NOT NULL PRIMARY KEY);
CREATE TABLE carswithoutmergeoutput (id INT NOT NULL PRIMARY KEY);
CREATE TABLE carsdeniedinput        (id INT NOT NULL PRIMARY KEY);
CREATE TABLE carsdeniedoutput       (id INT NOT NULL PRIMARY KEY);
CREATE TABLE waitingcars            (id INT NOT NULL PRIMARY KEY, typNotAllowed INT);

CREATE TABLE waitingcarsall (
  gate   VARCHAR(50) NOT NULL PRIMARY KEY,
  ticks  BIGINT NOT NULL,
  ecv    VARCHAR(20) NOT NULL,
  inlist TINYINT NOT NULL
);
CREATE TABLE waitingOrders (ticks BIGINT, gateID VARCHAR(50) NOT NULL PRIMARY KEY, emergency INT);

CREATE TABLE settings (type INT NOT NULL PRIMARY KEY, ticks BIGINT NOT NULL, value TEXT NOT NULL);

CREATE TABLE servers (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ip VARCHAR(50), name VARCHAR(100), hwToken VARCHAR(64), macAddress VARCHAR(255), version VARCHAR(12)
);
CREATE TABLE users (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  hashPass VARCHAR(64), role INT, userName VARCHAR(100),
  Edit TINYINT(1), Popup TINYINT(1), gates TINYINT(1), companies TINYINT(1), del TINYINT(1),
  gate VARCHAR(500), popuphold TINYINT(1), company VARCHAR(500)
);
CREATE TABLE companies (name VARCHAR(255), capacity INT);

CREATE TABLE whiteList (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  plate VARCHAR(20), name VARCHAR(255), company VARCHAR(255), note VARCHAR(255),
  fromDate VARCHAR(30), toDate VARCHAR(30), fromTime VARCHAR(30), toTime VARCHAR(30), cardNum VARCHAR(30),
  priority TINYINT(1), allow INT, invisible TINYINT(1)
);
CREATE TABLE blackList LIKE whiteList;

-- minimumSupportedVersion 10: the schema is current, so GetSettings runs none of ChangesInDb's migrations.
CREATE TABLE databaseInfo (id INT NOT NULL PRIMARY KEY, version INT, minimumSupportedVersion INT);
INSERT INTO databaseInfo (id, version, minimumSupportedVersion) VALUES (0, 1, 10);

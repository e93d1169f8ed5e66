-- Events table that Asc3DbOutput writes to. Run once on the database before the first save.
CREATE TABLE Asc3Events (
    SignalId NVARCHAR(50) NOT NULL,
    EventTime DATETIME NOT NULL,
    EventCode INT NOT NULL,
    EventParam INT NOT NULL
);

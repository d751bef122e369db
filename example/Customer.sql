-- Run by the example on the database that it creates.
CREATE TABLE Customer (
    Id int IDENTITY(1,1) PRIMARY KEY,
    Name nvarchar(50) NOT NULL,
    Joined datetime,
    Active bit,
    Balance money
)
GO
INSERT INTO Customer (Name, Joined, Active, Balance)
VALUES ('Ann O''Neil', '2024-01-02 09:30:00', 1, 12.5)
GO
INSERT INTO Customer (Name, Joined, Active, Balance)
VALUES ('Bob Smith, Jr.', NULL, 0, 0)
GO

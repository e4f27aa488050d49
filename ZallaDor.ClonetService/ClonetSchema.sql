-- Transmission history of the Clonet service (MariaDB/MySQL), one table per entity of ZallaDor.Clonet.DomainClasses.
CREATE TABLE IF NOT EXISTS Transmissions (
  TransmissionId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  StartTime DATETIME NULL,
  EndTime DATETIME NULL
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS SentFiles (
  SentFileId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Transmission INT NOT NULL,
  FolderPairName VARCHAR(260) NULL,
  FileName VARCHAR(260) NULL,
  MRN VARCHAR(40) NULL,
  LRN VARCHAR(40) NULL,
  MessageType VARCHAR(6) NULL,
  GRCGuidScenare VARCHAR(50) NULL,
  ResponseFolderPath VARCHAR(260) NULL,
  VANGuidScenare VARCHAR(50) NULL,
  INDEX IX_MRN (MRN),
  INDEX IX_LRN (LRN),
  INDEX IX_VANGuidScenare (VANGuidScenare),
  FOREIGN KEY (Transmission) REFERENCES Transmissions (TransmissionId) ON DELETE CASCADE
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS SentFileErrors (
  SentFileErrorId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Transmission INT NOT NULL,
  FolderPairName VARCHAR(260) NULL,
  FileName VARCHAR(260) NULL,
  MRN VARCHAR(40) NULL,
  LRN VARCHAR(40) NULL,
  MessageType VARCHAR(6) NULL,
  ErrorDescription LONGTEXT NULL,
  FOREIGN KEY (Transmission) REFERENCES Transmissions (TransmissionId) ON DELETE CASCADE
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS ReceivedFiles (
  ReceivedFileId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  TransmissionId INT NOT NULL,
  FolderPairName VARCHAR(260) NULL,
  FileName VARCHAR(260) NULL,
  MRN VARCHAR(40) NULL,
  LRN VARCHAR(40) NULL,
  MessageType VARCHAR(6) NULL,
  GRCGuidScenare VARCHAR(50) NULL,
  VANGuidScenare VARCHAR(50) NULL,
  FOREIGN KEY (TransmissionId) REFERENCES Transmissions (TransmissionId) ON DELETE CASCADE
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS ReceivedFileErrors (
  ReceivedFileErrorId INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  TransmissionId INT NOT NULL,
  FolderPairName VARCHAR(260) NULL,
  FileName VARCHAR(260) NULL,
  MRN VARCHAR(40) NULL,
  LRN VARCHAR(40) NULL,
  MessageType VARCHAR(6) NULL,
  GRCGuidScenare VARCHAR(50) NULL,
  ErrorDescription LONGTEXT NULL,
  VANGuidScenare VARCHAR(50) NULL,
  FOREIGN KEY (TransmissionId) REFERENCES Transmissions (TransmissionId) ON DELETE CASCADE
) DEFAULT CHARSET=utf8mb4;

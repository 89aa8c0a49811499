-- Tables of the crash database that AnalysisProcess writes and reads.
CREATE TABLE [dbo].[CrashLog] (
    [FileName]       NVARCHAR(260)  NOT NULL,
    [HashCode]       INT            NOT NULL,
    [Country]        NVARCHAR(50)   NOT NULL,
    [Type]           NVARCHAR(100)  NOT NULL,
    [ProductVersion] NVARCHAR(100)  NOT NULL,
    [ProductName]    NVARCHAR(100)  NOT NULL,
    [MacAddress]     NVARCHAR(50)   NOT NULL,
    [SavePath]       NVARCHAR(400)  NOT NULL,
    [IsSave]         INT            NOT NULL,
    [ProducesTime]   DATETIME       NOT NULL,
    [AnalysisTime]   DATETIME       NOT NULL,
    [FileStatus]     INT            NOT NULL -- 0 analysed, 1 zip error, 2 no result
);

CREATE TABLE [dbo].[CrashInfo] (
    [HashCode]     INT            NOT NULL,
    [StackTrace]   NVARCHAR(4000) NOT NULL,
    [RepairStatus] INT            NOT NULL, -- 0 unprocessed, 1 ignore
    [RemindDate]   DATETIME       NOT NULL,
    [RepairDate]   DATETIME       NOT NULL
);

CREATE TABLE [dbo].[CrashVersion] (
    [HashCode]       INT            NOT NULL,
    [ProductVersion] NVARCHAR(100)  NOT NULL,
    [ProductName]    NVARCHAR(100)  NOT NULL,
    [FuncLine]       NVARCHAR(4000) NOT NULL,
    [SourcePath]     NVARCHAR(400)  NOT NULL
);

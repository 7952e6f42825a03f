-- The NQueue database: its tables, the rows of its lookups, and the stored
-- procedures that NQueue.DataServices and NQueue.Client call.
-- Run it in an empty database named NQueue (batches are separated by GO).

CREATE TABLE Hosts (
	HostID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
	HostName VARCHAR(70) NOT NULL
)
GO
CREATE TABLE HostInstances (
	HostInstanceID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
	HostID INT NOT NULL,
	ServerName VARCHAR(256) NOT NULL
)
GO
CREATE TABLE JobDefinitions (
	JobDefinitionID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
	JobName VARCHAR(70) NOT NULL,
	JobDescription VARCHAR(300) NOT NULL,
	JobAssemblyStrongName NVARCHAR(256) NOT NULL,
	JobClassType NVARCHAR(256) NOT NULL,
	JobConfigFile NVARCHAR(MAX) NOT NULL
)
GO
CREATE TABLE JobInstanceStates (
	JobInstanceStateID INT NOT NULL PRIMARY KEY,
	JobInstanceStateName VARCHAR(50) NOT NULL
)
GO
INSERT INTO JobInstanceStates (JobInstanceStateID, JobInstanceStateName) VALUES (1, 'Enabled'), (2, 'Disabled'), (3, 'Paused')
GO
CREATE TABLE JobInstances (
	JobInstanceID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
	JobDefinitionID INT NOT NULL,
	JobInstanceName VARCHAR(70) NOT NULL,
	HostID INT NOT NULL,
	InstanceTTLTimeSpan INT NOT NULL,
	JobParameters NVARCHAR(MAX) NOT NULL,
	JobInstanceStateID INT NOT NULL,
	Singleton BIT NOT NULL
)
GO
CREATE TABLE ScheduleTypes (
	ScheduleTypeID INT NOT NULL PRIMARY KEY,
	ScheduleTypeName VARCHAR(70) NOT NULL,
	CurrentlyProcessing BIT NOT NULL,
	LastProcessed DATETIME NULL,
	NextProcessDue DATETIME NULL,
	ProcessingHostInstanceID INT NULL,
	ScheduleTypeStrongName NVARCHAR(256) NOT NULL,
	ScheduleTypeClassName NVARCHAR(256) NOT NULL
)
GO
INSERT INTO ScheduleTypes (ScheduleTypeID, ScheduleTypeName, CurrentlyProcessing, ScheduleTypeStrongName, ScheduleTypeClassName) VALUES
	(1, 'Daily', 0, 'NQueue.BusinessServices.Scheduling', 'NQueue.BusinessServices.Scheduling.ScheduleProcessors.DailyScheduleProcessor'),
	(2, 'Weekly', 0, 'NQueue.BusinessServices.Scheduling', 'NQueue.BusinessServices.Scheduling.ScheduleProcessors.WeeklyScheduleProcessor'),
	(3, 'Monthly', 0, 'NQueue.BusinessServices.Scheduling', 'NQueue.BusinessServices.Scheduling.ScheduleProcessors.MonthlyScheduleProcessor'),
	(4, 'Minutely', 0, 'NQueue.BusinessServices.Scheduling', 'NQueue.BusinessServices.Scheduling.ScheduleProcessors.MinutelyScheduleProcessor')
GO
CREATE TABLE JobInstanceSchedules (
	JobInstanceScheduleID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
	JobInstanceID INT NOT NULL,
	ScheduleTypeID INT NOT NULL,
	InstanceScheduleLastRun DATETIME NULL,
	ScheduleParameters NVARCHAR(MAX) NOT NULL
)
GO
CREATE TABLE WorkItemStatuses (
	WorkItemStatusID INT NOT NULL PRIMARY KEY,
	WorkItemStatusName VARCHAR(50) NOT NULL
)
GO
INSERT INTO WorkItemStatuses (WorkItemStatusID, WorkItemStatusName) VALUES
	(1, 'New'), (2, 'Processing'), (3, 'Completed'), (4, 'Failed'), (5, 'Expired'), (6, 'TimedOut'), (7, 'Duplicate'), (8, 'Disabled')
GO
CREATE TABLE WorkQueue (
	WorkItemID BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
	HostInstanceID INT NULL,
	JobInstanceID INT NOT NULL,
	ServerAffinity VARCHAR(256) NULL,
	DateEnqueued DATETIME NOT NULL,
	DateToExecute DATETIME NOT NULL,
	DateDequeued DATETIME NULL,
	DateToExpire DATETIME NULL,
	DateWorkCompleted DATETIME NULL,
	WorkItemStatusID INT NOT NULL
)
GO
CREATE TABLE WorkLogTypes (
	WorkLogTypeID INT NOT NULL PRIMARY KEY,
	WorkLogTypeName VARCHAR(50) NOT NULL
)
GO
INSERT INTO WorkLogTypes (WorkLogTypeID, WorkLogTypeName) VALUES (1, 'Information'), (2, 'Warning'), (3, 'Error')
GO
CREATE TABLE WorkLog (
	WorkLogItemID UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
	WorkItemID BIGINT NOT NULL,
	WorkLogTypeID INT NOT NULL,
	LogTime DATETIME NOT NULL,
	StatusDescription NVARCHAR(1000) NOT NULL,
	ExceptionStackTrace NVARCHAR(MAX) NULL
)
GO
CREATE TABLE Mutex (
	MutexID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
	MutexName VARCHAR(500) NOT NULL,
	ServerWithLock VARCHAR(256) NULL,
	ExpiryDate DATETIME NOT NULL
)
GO

-- Hosts and host instances

CREATE PROCEDURE NQueue_HostInsert @HostName VARCHAR(70)
AS
BEGIN
	INSERT INTO Hosts (HostName) VALUES (@HostName);
	RETURN SCOPE_IDENTITY();
END
GO
CREATE PROCEDURE NQueue_HostDelete @HostID INT
AS
BEGIN
	DELETE FROM Hosts WHERE HostID = @HostID;
END
GO
CREATE PROCEDURE NQueue_HostsSelectAll
AS
BEGIN
	SELECT HostID, HostName FROM Hosts ORDER BY HostID;
END
GO
CREATE PROCEDURE NQueue_HostsSelectOne @HostID INT
AS
BEGIN
	SELECT HostID, HostName FROM Hosts WHERE HostID = @HostID;
END
GO
CREATE PROCEDURE NQueue_HostInstanceInsert @HostID INT, @ServerName VARCHAR(256)
AS
BEGIN
	INSERT INTO HostInstances (HostID, ServerName) VALUES (@HostID, @ServerName);
	RETURN SCOPE_IDENTITY();
END
GO
CREATE PROCEDURE NQueue_HostInstanceDelete @HostInstanceID INT
AS
BEGIN
	DELETE FROM HostInstances WHERE HostInstanceID = @HostInstanceID;
END
GO
CREATE PROCEDURE NQueue_HostInstancesSelectAll
AS
BEGIN
	SELECT hi.HostInstanceID, hi.HostID, hi.ServerName, h.HostName
	FROM HostInstances hi INNER JOIN Hosts h ON h.HostID = hi.HostID
	ORDER BY hi.HostInstanceID;
END
GO
CREATE PROCEDURE NQueue_HostInstancesSelectAllForHost @HostID INT
AS
BEGIN
	SELECT hi.HostInstanceID, hi.HostID, hi.ServerName, h.HostName
	FROM HostInstances hi INNER JOIN Hosts h ON h.HostID = hi.HostID
	WHERE hi.HostID = @HostID
	ORDER BY hi.HostInstanceID;
END
GO
CREATE PROCEDURE NQueue_HostInstancesSelectOne @HostInstanceID INT
AS
BEGIN
	SELECT hi.HostID, hi.ServerName, h.HostName
	FROM HostInstances hi INNER JOIN Hosts h ON h.HostID = hi.HostID
	WHERE hi.HostInstanceID = @HostInstanceID;
END
GO

-- Job definitions and job instances

CREATE PROCEDURE NQueue_JobDefinitionInsert @JobName VARCHAR(70), @JobDescription VARCHAR(300) = NULL,
	@JobAssemblyStrongName NVARCHAR(256), @JobClassType NVARCHAR(256), @JobConfigFile NVARCHAR(MAX) = NULL
AS
BEGIN
	INSERT INTO JobDefinitions (JobName, JobDescription, JobAssemblyStrongName, JobClassType, JobConfigFile)
	VALUES (@JobName, COALESCE(@JobDescription, ''), @JobAssemblyStrongName, @JobClassType, COALESCE(@JobConfigFile, ''));
	RETURN SCOPE_IDENTITY();
END
GO
CREATE PROCEDURE NQueue_JobDefinitionDelete @JobDefinitionID INT
AS
BEGIN
	DELETE FROM JobDefinitions WHERE JobDefinitionID = @JobDefinitionID;
END
GO
CREATE PROCEDURE NQueue_JobDefinitionSelectAll
AS
BEGIN
	SELECT JobDefinitionID, JobName, JobDescription, JobAssemblyStrongName, JobClassType, JobConfigFile
	FROM JobDefinitions ORDER BY JobDefinitionID;
END
GO
CREATE PROCEDURE NQueue_JobDefinitionsSelectOne @JobDefinitionID INT
AS
BEGIN
	SELECT JobDefinitionID, JobName, JobDescription, JobAssemblyStrongName, JobClassType, JobConfigFile
	FROM JobDefinitions WHERE JobDefinitionID = @JobDefinitionID;
END
GO
CREATE PROCEDURE NQueue_JobInstanceInsert @JobDefinitionID INT, @JobInstanceName VARCHAR(70), @HostID INT,
	@InstanceTTLTimeSpan INT, @JobParameters NVARCHAR(MAX) = NULL, @Singleton BIT
AS
BEGIN
	INSERT INTO JobInstances (JobDefinitionID, JobInstanceName, HostID, InstanceTTLTimeSpan, JobParameters, JobInstanceStateID, Singleton)
	VALUES (@JobDefinitionID, @JobInstanceName, @HostID, @InstanceTTLTimeSpan, COALESCE(@JobParameters, ''), 1, @Singleton);
	RETURN SCOPE_IDENTITY();
END
GO
CREATE PROCEDURE NQueue_JobInstanceDelete @JobInstanceID INT
AS
BEGIN
	DELETE FROM WorkLog WHERE WorkItemID IN (SELECT WorkItemID FROM WorkQueue WHERE JobInstanceID = @JobInstanceID);
	DELETE FROM WorkQueue WHERE JobInstanceID = @JobInstanceID;
	DELETE FROM JobInstanceSchedules WHERE JobInstanceID = @JobInstanceID;
	DELETE FROM JobInstances WHERE JobInstanceID = @JobInstanceID;
END
GO
CREATE PROCEDURE NQueue_JobInstanceSelectOne @JobInstanceID INT
AS
BEGIN
	SELECT ji.JobInstanceID, ji.JobDefinitionID, ji.JobInstanceName, ji.HostID, ji.InstanceTTLTimeSpan,
		ji.JobParameters, jd.JobName, ji.JobInstanceStateID, ji.Singleton
	FROM JobInstances ji INNER JOIN JobDefinitions jd ON jd.JobDefinitionID = ji.JobDefinitionID
	WHERE ji.JobInstanceID = @JobInstanceID;
END
GO
CREATE PROCEDURE NQueue_GetJobInstanceByName @JobInstanceName VARCHAR(70)
AS
BEGIN
	SELECT ji.JobInstanceID, ji.JobDefinitionID, ji.JobInstanceName, ji.HostID, ji.InstanceTTLTimeSpan,
		ji.JobParameters, jd.JobName, ji.JobInstanceStateID, ji.Singleton
	FROM JobInstances ji INNER JOIN JobDefinitions jd ON jd.JobDefinitionID = ji.JobDefinitionID
	WHERE ji.JobInstanceName = @JobInstanceName;
END
GO
CREATE PROCEDURE NQueue_JobInstanceSelectAll
AS
BEGIN
	SELECT ji.JobInstanceID, ji.JobDefinitionID, ji.JobInstanceName, ji.HostID, ji.InstanceTTLTimeSpan,
		ji.JobParameters, jd.JobName, ji.JobInstanceStateID, ji.Singleton
	FROM JobInstances ji INNER JOIN JobDefinitions jd ON jd.JobDefinitionID = ji.JobDefinitionID
	ORDER BY ji.JobInstanceID;
END
GO
CREATE PROCEDURE NQueue_JobInstanceSelectAllForJob @JobDefinitionID INT
AS
BEGIN
	SELECT ji.JobInstanceID, ji.JobDefinitionID, ji.JobInstanceName, ji.HostID, ji.InstanceTTLTimeSpan,
		ji.JobParameters, jd.JobName, ji.JobInstanceStateID, ji.Singleton
	FROM JobInstances ji INNER JOIN JobDefinitions jd ON jd.JobDefinitionID = ji.JobDefinitionID
	WHERE ji.JobDefinitionID = @JobDefinitionID
	ORDER BY ji.JobInstanceID;
END
GO
CREATE PROCEDURE NQueue_JobInstanceUpdateState @JobInstanceID INT, @JobInstanceStateID INT
AS
BEGIN
	UPDATE JobInstances SET JobInstanceStateID = @JobInstanceStateID WHERE JobInstanceID = @JobInstanceID;
END
GO

-- Job instance schedules and schedule types

CREATE PROCEDURE NQueue_JobInstance_InsertSchedule @JobInstanceID INT, @ScheduleTypeID INT, @ScheduleParameters NVARCHAR(MAX)
AS
BEGIN
	INSERT INTO JobInstanceSchedules (JobInstanceID, ScheduleTypeID, InstanceScheduleLastRun, ScheduleParameters)
	VALUES (@JobInstanceID, @ScheduleTypeID, NULL, @ScheduleParameters);
	RETURN SCOPE_IDENTITY();
END
GO
CREATE PROCEDURE NQueue_JobInstance_DeleteSchedule @JobInstanceScheduleID INT
AS
BEGIN
	DELETE FROM JobInstanceSchedules WHERE JobInstanceScheduleID = @JobInstanceScheduleID;
END
GO
CREATE PROCEDURE NQueue_JobInstanceSchedule_GetForJob @JobInstanceID INT
AS
BEGIN
	SELECT s.JobInstanceScheduleID, s.JobInstanceID, s.ScheduleTypeID, s.InstanceScheduleLastRun, s.ScheduleParameters, st.ScheduleTypeName
	FROM JobInstanceSchedules s INNER JOIN ScheduleTypes st ON st.ScheduleTypeID = s.ScheduleTypeID
	WHERE s.JobInstanceID = @JobInstanceID
	ORDER BY s.JobInstanceScheduleID;
END
GO
CREATE PROCEDURE NQueue_JobInstanceSchedule_GetForScheduleType @ScheduleTypeID INT
AS
BEGIN
	SELECT s.JobInstanceScheduleID, s.JobInstanceID, s.ScheduleTypeID, s.InstanceScheduleLastRun, s.ScheduleParameters, st.ScheduleTypeName
	FROM JobInstanceSchedules s INNER JOIN ScheduleTypes st ON st.ScheduleTypeID = s.ScheduleTypeID
	WHERE s.ScheduleTypeID = @ScheduleTypeID
	ORDER BY s.JobInstanceScheduleID;
END
GO
CREATE PROCEDURE NQueue_JobInstanceSchedule_MarkLastProcessed @JobInstanceScheduleID INT
AS
BEGIN
	UPDATE JobInstanceSchedules SET InstanceScheduleLastRun = GETDATE() WHERE JobInstanceScheduleID = @JobInstanceScheduleID;
END
GO
CREATE PROCEDURE NQueue_JobSchedule_GetAllSchedules
AS
BEGIN
	SELECT ScheduleTypeID, ScheduleTypeName, CurrentlyProcessing, LastProcessed, NextProcessDue,
		ProcessingHostInstanceID, ScheduleTypeStrongName, ScheduleTypeClassName
	FROM ScheduleTypes ORDER BY ScheduleTypeID;
END
GO
CREATE PROCEDURE NQueue_JobSchedule_GetScheduleType @ScheduleTypeID INT
AS
BEGIN
	SELECT ScheduleTypeID, ScheduleTypeName, CurrentlyProcessing, LastProcessed, NextProcessDue,
		ProcessingHostInstanceID, ScheduleTypeStrongName, ScheduleTypeClassName
	FROM ScheduleTypes WHERE ScheduleTypeID = @ScheduleTypeID;
END
GO
-- another host instance got in first when the type is marked already, or was
-- processed since the caller read it
CREATE PROCEDURE NQueue_JobSchedule_MarkScheduleTypeAsBeingProcessed @ScheduleTypeID INT, @LastProcessedDate DATETIME, @ProcessingHostInstanceID INT
AS
BEGIN
	UPDATE ScheduleTypes SET CurrentlyProcessing = 1, ProcessingHostInstanceID = @ProcessingHostInstanceID
	WHERE ScheduleTypeID = @ScheduleTypeID AND ProcessingHostInstanceID IS NULL
		AND (LastProcessed = @LastProcessedDate OR (LastProcessed IS NULL AND @LastProcessedDate IS NULL));
	IF @@ROWCOUNT = 0
		RAISERROR('Concurrency violation', 16, 1);
END
GO
CREATE PROCEDURE NQueue_JobSchedule_ShowScheduleProcessed @ScheduleTypeID INT, @LastProcessedDate DATETIME,
	@NextProcessingDate DATETIME, @ProcessingHostInstanceID INT
AS
BEGIN
	UPDATE ScheduleTypes SET LastProcessed = GETDATE(), NextProcessDue = @NextProcessingDate,
		CurrentlyProcessing = 0, ProcessingHostInstanceID = NULL
	WHERE ScheduleTypeID = @ScheduleTypeID AND ProcessingHostInstanceID = @ProcessingHostInstanceID;
END
GO
CREATE PROCEDURE NQueue_JobSchedule_RemoveProcessMark @ScheduleTypeID INT, @ProcessingHostInstanceID INT
AS
BEGIN
	UPDATE ScheduleTypes SET CurrentlyProcessing = 0, ProcessingHostInstanceID = NULL
	WHERE ScheduleTypeID = @ScheduleTypeID AND ProcessingHostInstanceID = @ProcessingHostInstanceID;
END
GO

-- The work queue and its log

CREATE PROCEDURE NQueue_WorkQueue_EnqueueWorkItem @JobInstanceID INT, @DateToExecute DATETIME, @ServerAffinity VARCHAR(256) = NULL
AS
BEGIN
	INSERT INTO WorkQueue (HostInstanceID, JobInstanceID, ServerAffinity, DateEnqueued, DateToExecute, WorkItemStatusID)
	VALUES (NULL, @JobInstanceID, @ServerAffinity, GETDATE(), @DateToExecute, 1);
	RETURN SCOPE_IDENTITY();
END
GO
-- the next due New item of a job instance of this host instance's host, with no
-- server affinity or this server's; it becomes Processing for this host instance
CREATE PROCEDURE NQueue_WorkQueue_DequeueWorkItem @HostInstanceID INT, @ServerName VARCHAR(256) = NULL
AS
BEGIN
	DECLARE @WorkItemID BIGINT, @TTL INT, @Now DATETIME = GETDATE();
	SELECT TOP 1 @WorkItemID = wq.WorkItemID, @TTL = ji.InstanceTTLTimeSpan
	FROM WorkQueue wq
		INNER JOIN JobInstances ji ON ji.JobInstanceID = wq.JobInstanceID
		INNER JOIN HostInstances hi ON hi.HostID = ji.HostID
	WHERE hi.HostInstanceID = @HostInstanceID AND wq.WorkItemStatusID = 1 AND wq.DateToExecute <= @Now
		AND (wq.ServerAffinity IS NULL OR wq.ServerAffinity = @ServerName)
	ORDER BY wq.DateToExecute, wq.WorkItemID;
	IF @WorkItemID IS NULL
		RETURN 0;
	UPDATE WorkQueue SET WorkItemStatusID = 2, HostInstanceID = @HostInstanceID, DateDequeued = @Now,
		DateToExpire = DATEADD(minute, @TTL, @Now)
	WHERE WorkItemID = @WorkItemID AND WorkItemStatusID = 1;
	IF @@ROWCOUNT = 0
		RETURN 0;
	SELECT wq.WorkItemID, ji.JobInstanceID, jd.JobDefinitionID, ji.JobInstanceName, ji.JobParameters, jd.JobName,
		jd.JobAssemblyStrongName, jd.JobClassType, jd.JobConfigFile, ji.JobInstanceStateID, ji.Singleton, ji.InstanceTTLTimeSpan
	FROM WorkQueue wq
		INNER JOIN JobInstances ji ON ji.JobInstanceID = wq.JobInstanceID
		INNER JOIN JobDefinitions jd ON jd.JobDefinitionID = ji.JobDefinitionID
	WHERE wq.WorkItemID = @WorkItemID;
END
GO
CREATE PROCEDURE NQueue_WorkQueue_MarkItemCompleted @WorkItemID BIGINT, @WorkItemStatusID INT
AS
BEGIN
	UPDATE WorkQueue SET WorkItemStatusID = @WorkItemStatusID, DateWorkCompleted = GETDATE() WHERE WorkItemID = @WorkItemID;
END
GO
CREATE PROCEDURE NQueue_WorkLog_AddLogItem @WorkItemID BIGINT, @WorkLogTypeID INT, @StatusDescription NVARCHAR(1000),
	@ExceptionStackTrace NVARCHAR(MAX) = NULL
AS
BEGIN
	INSERT INTO WorkLog (WorkLogItemID, WorkItemID, WorkLogTypeID, LogTime, StatusDescription, ExceptionStackTrace)
	VALUES (NEWID(), @WorkItemID, @WorkLogTypeID, GETDATE(), COALESCE(@StatusDescription, ''), @ExceptionStackTrace);
END
GO
CREATE PROCEDURE NQueue_GetAllWorkItemsForJobInstance @JobInstanceID INT
AS
BEGIN
	SELECT WorkItemID, HostInstanceID, JobInstanceID, ServerAffinity, DateEnqueued, DateToExecute,
		DateDequeued, DateToExpire, DateWorkCompleted, WorkItemStatusID
	FROM WorkQueue WHERE JobInstanceID = @JobInstanceID ORDER BY WorkItemID;
END
GO
CREATE PROCEDURE NQueue_GetWorkLogForWorkItem @WorkItemID BIGINT
AS
BEGIN
	SELECT WorkLogItemID, WorkItemID, WorkLogTypeID, LogTime, StatusDescription, ExceptionStackTrace
	FROM WorkLog WHERE WorkItemID = @WorkItemID ORDER BY LogTime;
END
GO

-- Mutexes: a mutex is held by the server named in ServerWithLock until its ExpiryDate

CREATE PROCEDURE NQueue_ObtainMutex @MutexName VARCHAR(500), @ServerName VARCHAR(256), @ExpiryDate DATETIME
AS
BEGIN
	DECLARE @MutexID INT = 0, @Obtained INT;
	UPDATE Mutex SET ServerWithLock = @ServerName, ExpiryDate = @ExpiryDate
	WHERE MutexName = @MutexName AND (ServerWithLock IS NULL OR ExpiryDate <= GETDATE());
	SET @Obtained = @@ROWCOUNT;
	INSERT INTO Mutex (MutexName, ServerWithLock, ExpiryDate)
	SELECT @MutexName, @ServerName, @ExpiryDate WHERE NOT EXISTS (SELECT MutexID FROM Mutex WHERE MutexName = @MutexName);
	SET @Obtained = @Obtained + @@ROWCOUNT;
	IF @Obtained > 0
		SELECT @MutexID = MutexID FROM Mutex WHERE MutexName = @MutexName;
	RETURN @MutexID;
END
GO
CREATE PROCEDURE NQueue_ReleaseMutex @MutexID INT, @ServerName VARCHAR(256)
AS
BEGIN
	UPDATE Mutex SET ServerWithLock = NULL WHERE MutexID = @MutexID AND ServerWithLock = @ServerName;
END
GO
CREATE PROCEDURE NQueue_DeleteMutex @MutexID INT, @ServerName VARCHAR(256)
AS
BEGIN
	DELETE FROM Mutex WHERE MutexID = @MutexID AND ServerWithLock = @ServerName;
END
GO
CREATE PROCEDURE NQueue_ExpireMutexes
AS
BEGIN
	UPDATE Mutex SET ServerWithLock = NULL WHERE ExpiryDate <= GETDATE();
END
GO

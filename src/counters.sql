CREATE TABLE counters (serverinstance nvarchar(256), category nvarchar(256), counter nvarchar(256), instance nvarchar(256), value float, logtime bigint);

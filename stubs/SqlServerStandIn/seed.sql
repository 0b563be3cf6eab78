-- Seed of the SQL Server stand-in (SQLite dialect; dbo and sys are attached databases).
-- The sys catalog tables are created here and filled at start-up from the dbo tables' real structure.

CREATE TABLE dbo.Customers (
    CustomerId INTEGER PRIMARY KEY,
    Name NVARCHAR(100) NOT NULL,
    Email NVARCHAR(200) NULL,
    Country NVARCHAR(50) NULL);

CREATE TABLE dbo.Products (
    ProductId INTEGER PRIMARY KEY,
    Name NVARCHAR(100) NOT NULL,
    Price DECIMAL(10,2) NOT NULL);

CREATE TABLE dbo.Orders (
    OrderId INTEGER PRIMARY KEY,
    CustomerId INT NOT NULL REFERENCES Customers(CustomerId),
    OrderDate DATETIME2 NOT NULL,
    Total DECIMAL(10,2) NOT NULL);

CREATE TABLE dbo.OrderLines (
    OrderId INT NOT NULL REFERENCES Orders(OrderId),
    ProductId INT NOT NULL REFERENCES Products(ProductId),
    Quantity INT NOT NULL,
    PRIMARY KEY (OrderId, ProductId));

CREATE INDEX dbo.IX_Orders_CustomerId ON Orders(CustomerId, OrderDate);
CREATE UNIQUE INDEX dbo.UX_Customers_Email ON Customers(Email);

CREATE VIEW dbo.CustomerTotals AS
    SELECT c.CustomerId, c.Name, COUNT(o.OrderId) AS Orders, SUM(o.Total) AS Spent
    FROM Customers c LEFT JOIN Orders o ON o.CustomerId = c.CustomerId
    GROUP BY c.CustomerId, c.Name;

INSERT INTO dbo.Customers VALUES
    (1, 'Ada Lovelace', 'ada@example.com', 'UK'),
    (2, 'Grace Hopper', 'grace@example.com', 'US'),
    (3, 'Edsger Dijkstra', 'edsger@example.com', 'NL'),
    (4, 'Barbara Liskov', NULL, 'US');

INSERT INTO dbo.Products VALUES (1, 'Keyboard', 49.5), (2, 'Monitor', 199), (3, 'Cable', 4.25);

INSERT INTO dbo.Orders VALUES
    (1, 1, '2026-11-02 10:00:00', 99),
    (2, 1, '2026-11-20 15:30:00', 199),
    (3, 2, '2026-11-21 09:10:00', 8.5),
    (4, 3, '2026-12-01 12:00:00', 252.75);

INSERT INTO dbo.OrderLines VALUES (1, 1, 2), (2, 2, 1), (3, 3, 2), (4, 1, 1), (4, 2, 1), (4, 3, 1);

-- The sys catalog views that the project's queries read.
CREATE TABLE sys.schemas (schema_id INT, name NVARCHAR(128));
CREATE TABLE sys.objects (object_id INT, name NVARCHAR(128), schema_id INT, type CHAR(2), type_desc NVARCHAR(60), is_ms_shipped BIT);
CREATE TABLE sys.tables (object_id INT, name NVARCHAR(128), schema_id INT, type CHAR(2), type_desc NVARCHAR(60), is_ms_shipped BIT);
CREATE TABLE sys.views (object_id INT, name NVARCHAR(128), schema_id INT, type CHAR(2), type_desc NVARCHAR(60), is_ms_shipped BIT);
CREATE TABLE sys.types (user_type_id INT, system_type_id INT, name NVARCHAR(128));
CREATE TABLE sys.columns (object_id INT, column_id INT, name NVARCHAR(128), user_type_id INT, max_length INT, precision INT, scale INT, is_nullable BIT, is_identity BIT);
CREATE TABLE sys.indexes (object_id INT, index_id INT, name NVARCHAR(128), type_desc NVARCHAR(60), is_primary_key BIT, is_unique BIT);
CREATE TABLE sys.index_columns (object_id INT, index_id INT, index_column_id INT, column_id INT, key_ordinal INT, is_included_column BIT);
CREATE TABLE sys.foreign_keys (object_id INT, name NVARCHAR(128), parent_object_id INT, referenced_object_id INT);
CREATE TABLE sys.foreign_key_columns (constraint_object_id INT, constraint_column_id INT, parent_object_id INT, parent_column_id INT, referenced_object_id INT, referenced_column_id INT);
CREATE TABLE sys.partitions (object_id INT, index_id INT, rows BIGINT);

-- Query Store: on, two queries; query 1 got slower in the last hour. Times are relative to now (UTC).
CREATE TABLE sys.database_query_store_options (actual_state_desc NVARCHAR(60), desired_state_desc NVARCHAR(60), readonly_reason INT, current_storage_size_mb BIGINT, max_storage_size_mb BIGINT);
INSERT INTO sys.database_query_store_options VALUES ('READ_WRITE', 'READ_WRITE', 0, 12, 1000);

CREATE TABLE sys.query_store_query_text (query_text_id BIGINT, query_sql_text NVARCHAR(4000));
INSERT INTO sys.query_store_query_text VALUES
    (1, 'SELECT o.OrderId, o.Total FROM dbo.Orders o WHERE o.CustomerId = @p0'),
    (2, 'SELECT c.Name FROM dbo.Customers c WHERE c.Country = @p0');

CREATE TABLE sys.query_store_query (query_id BIGINT, query_text_id BIGINT);
INSERT INTO sys.query_store_query VALUES (1, 1), (2, 2);

CREATE TABLE sys.query_store_plan (plan_id BIGINT, query_id BIGINT, is_forced_plan BIT, last_execution_time DATETIME2, query_plan NVARCHAR(4000));
INSERT INTO sys.query_store_plan VALUES
    (1, 1, 0, datetime('now', '-5 hours'), '<ShowPlanXML><RelOp PhysicalOp="Index Seek" Object="IX_Orders_CustomerId" /></ShowPlanXML>'),
    (2, 1, 0, datetime('now', '-10 minutes'), '<ShowPlanXML><RelOp PhysicalOp="Clustered Index Scan" Object="Orders" /></ShowPlanXML>'),
    (3, 2, 1, datetime('now', '-20 minutes'), '<ShowPlanXML><RelOp PhysicalOp="Clustered Index Scan" Object="Customers" /></ShowPlanXML>');

CREATE TABLE sys.query_store_runtime_stats (runtime_stats_id BIGINT, plan_id BIGINT, count_executions BIGINT, avg_duration FLOAT, avg_cpu_time FLOAT, avg_logical_io_reads FLOAT, last_execution_time DATETIME2);
INSERT INTO sys.query_store_runtime_stats VALUES
    (1, 1, 40, 800, 500, 12, datetime('now', '-5 hours')),
    (2, 2, 25, 9000, 6000, 340, datetime('now', '-10 minutes')),
    (3, 3, 100, 300, 200, 8, datetime('now', '-6 hours')),
    (4, 3, 90, 310, 210, 8, datetime('now', '-20 minutes'));

-- An old installation's database, as the SQL Server stand-in serves it from a SQLite file.
CREATE TABLE supported_devices (ID INTEGER PRIMARY KEY, name TEXT NOT NULL, class TEXT NOT NULL);
CREATE TABLE test_lists (ID INTEGER PRIMARY KEY, name TEXT NOT NULL, device_id INTEGER NOT NULL);
CREATE TABLE tests_data (ID INTEGER PRIMARY KEY, device_id INTEGER NOT NULL, lis_test_id TEXT NOT NULL, test_list_id INTEGER NOT NULL,
    name TEXT NOT NULL, code TEXT NOT NULL, priority TEXT NOT NULL, sample_type TEXT, send INTEGER NOT NULL, recive INTEGER NOT NULL);
CREATE TABLE sub_tests (ID INTEGER PRIMARY KEY, test_id INTEGER NOT NULL, sub_test_code TEXT NOT NULL, lis_sub_test_code TEXT NOT NULL);
CREATE TABLE analyzers (ID INTEGER PRIMARY KEY, supported_device_id INTEGER NOT NULL, name TEXT NOT NULL, test_list_id INTEGER NOT NULL,
    connection_type TEXT NOT NULL, tcp_ip_type TEXT, ip_address TEXT, port TEXT NOT NULL, active INTEGER NOT NULL,
    baud_rate TEXT, parity TEXT, stop_bits TEXT, data_bits TEXT);
CREATE TABLE settings (ID INTEGER PRIMARY KEY, setting_name TEXT NOT NULL, setting_value TEXT NOT NULL);
CREATE TABLE users (ID INTEGER PRIMARY KEY, name TEXT NOT NULL, user_name TEXT NOT NULL, password TEXT NOT NULL, active INTEGER NOT NULL);
CREATE TABLE user_permissions (user_id INTEGER NOT NULL, permission TEXT NOT NULL);

INSERT INTO supported_devices VALUES (1, 'Cobas 6000  ', 'CobasDriver'), (2, 'Sysmex XN', 'SysmexDriver'), (3, 'Unused', 'UnusedDriver');
INSERT INTO test_lists VALUES (1, 'Chemistry', 1), (2, 'CBC', 2);
INSERT INTO tests_data VALUES (1, 1, 'GLU', 1, 'Glucose', 'GLU', 'R', 'Serum', 1, 1), (2, 1, 'UREA', 1, 'Urea', 'UREA', 'S', 'Serum', 1, 0),
    (3, 2, 'WBC', 2, 'White cells', 'WBC', 'R', 'Blood', 1, 1);
INSERT INTO sub_tests VALUES (1, 3, 'NEU', 'L-NEU'), (2, 3, 'LYM', 'L-LYM');
INSERT INTO analyzers VALUES (1, 1, 'Cobas A', 1, 'TCP', 'Server', '', '5000', 1, NULL, NULL, NULL, NULL),
    (2, 1, 'Cobas B', 1, 'TCP', 'Client', '', '5001', 0, NULL, NULL, NULL, NULL),
    (3, 2, 'Sysmex A', 2, 'Serial', NULL, NULL, 'COM1', 1, '9600', 'None', 'One', '8');
INSERT INTO settings VALUES (1, 'LabDataStructure', '{"tables":[]}'), (2, 'ResultPort', '6000');
INSERT INTO users VALUES (1, 'Administrator', 'admin', 'old hash', 1), (2, 'Lab User', 'lab', 'old hash', 1);
INSERT INTO user_permissions VALUES (2, 'FileExit'), (2, 'SettingsConnectionsDatabase'), (2, 'SettingsLabDataStructure'), (2, 'MonitorDevices'), (1, 'FileExit');

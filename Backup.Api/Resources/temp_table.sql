CREATE TABLE IF NOT EXISTS saveset (saveset_id INTEGER PRIMARY KEY, saveset_updated DATETIME);
CREATE TABLE IF NOT EXISTS files (file_id INTEGER, file_name TEXT, directory TEXT, file_time DATETIME, file_size INTEGER, saveset_id INTEGER, file_attr INTEGER, file_part_counter INTEGER, length INTEGER);
CREATE TRIGGER IF NOT EXISTS files_file_id AFTER INSERT ON files WHEN NEW.file_id IS NULL
BEGIN
    UPDATE files SET file_id = NEW.rowid WHERE rowid = NEW.rowid;
END;
CREATE TABLE IF NOT EXISTS file_parts (file_id INTEGER, start_pos INTEGER, end_pos INTEGER, compression INTEGER, saveset_id INTEGER);
CREATE TABLE IF NOT EXISTS basepaths (path TEXT);
CREATE TEMP TABLE IF NOT EXISTS temp_file (path TEXT, filename TEXT, filetime DATETIME);

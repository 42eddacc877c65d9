INSERT OR IGNORE INTO event_data (id, at, type, name, data)
VALUES (@id, @at, @type, @name, @data);

DELETE FROM event_data
WHERE julianday(at) < julianday(@before);

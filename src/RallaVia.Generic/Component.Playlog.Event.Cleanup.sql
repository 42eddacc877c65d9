DELETE FROM event_data
WHERE id IN (SELECT id FROM event_data ORDER BY julianday(at) LIMIT @count);

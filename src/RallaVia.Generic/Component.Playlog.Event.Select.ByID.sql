SELECT id, at, type, name, data
FROM event_data
WHERE julianday(at) BETWEEN julianday(@query_begin) AND julianday(@query_end)
    AND id IN (%list%)
ORDER BY julianday(at);

DELETE FROM play_logs
WHERE julianday(start_at) < julianday(@before);

INSERT INTO play_logs (log_id, correlation_id, start_at, start_by)
VALUES (@log_id, @correlation_id, @start_at, @start_by);

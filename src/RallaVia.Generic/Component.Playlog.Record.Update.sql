UPDATE play_logs
SET end_at = @end_at, end_by = @end_by
WHERE log_id = @log_id AND end_at IS NULL;

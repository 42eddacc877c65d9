UPDATE play_logs
SET end_at = @end_at, end_by = @end_by
WHERE end_at IS NULL;

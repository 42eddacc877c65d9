UPDATE play_logs
SET parent_id = @parent_id, media_id = @media_id, media_name = @media_name,
    media_type = @media_type, media_info = @media_info
WHERE log_id = @log_id;

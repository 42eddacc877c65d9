UPDATE play_logs
SET prog_id = @prog_id, prog_name = @prog_name, proj_id = @proj_id, proj_name = @proj_name,
    proj_type = @proj_type, sche_exid = @sche_exid
WHERE log_id = @log_id;

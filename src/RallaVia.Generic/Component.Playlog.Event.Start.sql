UPDATE play_logs SET evt_sid = @evt_id WHERE log_id = @log_id;

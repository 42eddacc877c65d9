UPDATE play_logs SET evt_eid = @evt_id WHERE log_id = @log_id;

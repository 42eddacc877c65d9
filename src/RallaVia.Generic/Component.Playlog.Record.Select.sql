SELECT log_id, correlation_id, start_at, start_by, end_at, end_by, evt_sid, evt_eid,
    prog_id, prog_name, proj_id, proj_name, proj_type, sche_exid,
    parent_id, media_id, media_name, media_type, media_info
FROM play_logs
WHERE julianday(start_at) <= julianday(@query_end)
    AND (end_at IS NULL OR julianday(end_at) >= julianday(@query_begin))
ORDER BY julianday(start_at);

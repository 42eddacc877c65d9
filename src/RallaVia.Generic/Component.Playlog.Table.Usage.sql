SELECT
    (SELECT page_size FROM pragma_page_size()) AS page_size,
    (SELECT page_count FROM pragma_page_count()) AS page_count,
    (SELECT COUNT(*) FROM play_logs) AS play_logs,
    (SELECT COUNT(*) FROM event_data) AS event_data;

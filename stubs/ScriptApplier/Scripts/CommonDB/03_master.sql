-- SQL Server stand-in's schema (PostgreSQL dialect): master procedures (a catalog is a schema).
CREATE OR REPLACE FUNCTION master.spDeleteIndex(GuidCompany uuid)
RETURNS TABLE("Result" int) LANGUAGE plpgsql AS $$
DECLARE s text; dropped boolean := false;
BEGIN
  FOR s IN SELECT n.nspname FROM db_directory.companies c, pg_namespace n
    WHERE c.guid_company = $1 AND n.nspname IN (lower(c.db_documents_metadata),
      lower(c.db_documents_content), lower(c.db_others_metadata), lower(c.db_others_content)) LOOP
    EXECUTE format('DROP SCHEMA IF EXISTS %I CASCADE', s);
    dropped := true;
  END LOOP;
  RETURN QUERY SELECT CASE WHEN dropped THEN 2 ELSE 1 END;
END $$;

CREATE OR REPLACE FUNCTION master.spCreateSchema(GuidCompany uuid, MaxSizeDBMB int DEFAULT NULL, MaxSizeLogDB int DEFAULT NULL)
RETURNS void LANGUAGE plpgsql AS $$
DECLARE s text;
BEGIN
  FOR s IN SELECT DISTINCT lower(u.name) FROM db_directory.companies c,
      unnest(ARRAY[c.db_documents_metadata, c.db_documents_content, c.db_others_metadata, c.db_others_content]) u(name)
    WHERE c.guid_company = $1 AND u.name <> '' LOOP
    EXECUTE format('CREATE SCHEMA IF NOT EXISTS %I', s);
  END LOOP;
END $$;

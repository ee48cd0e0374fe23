-- SQL Server stand-in's schema (PostgreSQL dialect): db_directory procedures.
CREATE OR REPLACE FUNCTION db_directory.spSetDD(GuidCompany uuid, Version text DEFAULT NULL,
  NombreEmpresa text DEFAULT NULL, DB_DocumentsMetadata text DEFAULT NULL, DB_DocumentsContent text DEFAULT NULL,
  DB_OthersMetadata text DEFAULT NULL, DB_OthersContent text DEFAULT NULL, Accesibility text DEFAULT NULL,
  Alias text DEFAULT NULL, RFC text DEFAULT NULL, CompanyPath text DEFAULT NULL,
  Syncronized timestamp DEFAULT NULL, "timestamp" timestamp DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
  INSERT INTO db_directory.companies VALUES ($1, $2, $3, $10, $4, $5, $6, $7, $8, $9, $11, $12, $13)
  ON CONFLICT (guid_company) DO UPDATE SET version = EXCLUDED.version,
    nombre_empresa = EXCLUDED.nombre_empresa, rfc = EXCLUDED.rfc,
    db_documents_metadata = EXCLUDED.db_documents_metadata, db_documents_content = EXCLUDED.db_documents_content,
    db_others_metadata = EXCLUDED.db_others_metadata, db_others_content = EXCLUDED.db_others_content,
    accesibility = EXCLUDED.accesibility, alias = EXCLUDED.alias, company_path = EXCLUDED.company_path,
    syncronized = EXCLUDED.syncronized, time_stamp = EXCLUDED.time_stamp;
$$;

CREATE OR REPLACE FUNCTION db_directory.spGetDD(pGuid uuid)
RETURNS TABLE("GuidCompany" uuid, "Version" text, "NombreEmpresa" text, "RFC" text,
  "DB_DocumentsMetadata" text, "DB_DocumentsContent" text, "DB_OthersMetadata" text, "DB_OthersContent" text,
  "Accesibility" text, "Alias" text, "CompanyPath" text, "Syncronized" timestamp, "TimeStamp" timestamp)
LANGUAGE sql AS $$
  SELECT guid_company, version, nombre_empresa, rfc, db_documents_metadata, db_documents_content,
    db_others_metadata, db_others_content, accesibility, alias, company_path, syncronized, time_stamp
  FROM db_directory.companies WHERE guid_company = $1;
$$;

CREATE OR REPLACE FUNCTION db_directory.spDelDD(GuidCompany uuid)
RETURNS void LANGUAGE sql AS $$
  DELETE FROM db_directory.owners WHERE guid_company = $1;
  DELETE FROM db_directory.companies WHERE guid_company = $1;
$$;

CREATE OR REPLACE FUNCTION db_directory.spSetOwner(GuidOwner uuid, GuidCompany uuid,
  ApplicationType text DEFAULT NULL, MemberType text DEFAULT NULL, "read" int DEFAULT 0, "write" int DEFAULT 0)
RETURNS void LANGUAGE sql AS $$
  INSERT INTO db_directory.owners VALUES ($1, $2, $3, $4, $5, $6)
  ON CONFLICT (guid_owner, guid_company) DO UPDATE SET application_type = EXCLUDED.application_type,
    member_type = EXCLUDED.member_type, can_read = EXCLUDED.can_read, can_write = EXCLUDED.can_write;
$$;

CREATE OR REPLACE FUNCTION db_directory.spUpdProgress(GuidProcess uuid, Progress int DEFAULT NULL, StatusProc text DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
  INSERT INTO db_directory.processcontrol (guid_process, progress, status, updated) VALUES ($1, $2, $3, now())
  ON CONFLICT (guid_process) DO UPDATE SET progress = EXCLUDED.progress, status = EXCLUDED.status, updated = now();
$$;

-- Documents counted over the company's metadata schemas that have a documents table.
CREATE OR REPLACE FUNCTION db_directory.spReportAdvance(GuidProcess uuid, GuidCompany uuid)
RETURNS void LANGUAGE plpgsql AS $$
DECLARE s text; n bigint; migrated bigint := 0; total int := 0;
BEGIN
  FOR s IN SELECT t.schemaname FROM db_directory.companies c JOIN pg_tables t ON t.tablename = 'documents'
      AND t.schemaname IN (lower(c.db_documents_metadata), lower(c.db_others_metadata))
    WHERE c.guid_company = $2 LOOP
    EXECUTE format('SELECT count(*) FROM %I.documents', s) INTO n;
    migrated := migrated + n;
  END LOOP;
  SELECT t.schemaname INTO s FROM db_directory.companies c JOIN pg_tables t ON t.tablename = 'xmlcontrol'
    AND t.schemaname = lower(c.db_others_metadata) WHERE c.guid_company = $2;
  IF FOUND THEN
    EXECUTE format('SELECT total_docs FROM %I.xmlcontrol WHERE guid_process = $1', s) INTO n USING $1;
    total := coalesce(n, 0);
  END IF;
  INSERT INTO db_directory.processcontrol (guid_process, guid_company, process_type, total_docs, migrated_docs, updated)
  VALUES ($1, $2, 3, total, migrated, now())
  ON CONFLICT (guid_process) DO UPDATE SET guid_company = EXCLUDED.guid_company, process_type = 3,
    total_docs = EXCLUDED.total_docs, migrated_docs = EXCLUDED.migrated_docs, updated = now();
END $$;

CREATE OR REPLACE FUNCTION db_directory.spDelProcessControl(GuidCompany uuid, ProcessID int)
RETURNS void LANGUAGE sql AS $$
  DELETE FROM db_directory.processcontrol WHERE guid_company = $1 AND process_type = $2;
$$;

CREATE OR REPLACE FUNCTION db_directory.spGetTypeDocuments(GuidCompany uuid)
RETURNS TABLE("TYPE" text, "Total" bigint) LANGUAGE plpgsql AS $$
DECLARE s text; q text;
BEGIN
  FOR s IN SELECT t.schemaname FROM db_directory.companies c JOIN pg_tables t ON t.tablename = 'documents'
      AND t.schemaname IN (lower(c.db_documents_metadata), lower(c.db_others_metadata))
    WHERE c.guid_company = $1 LOOP
    q := concat_ws(' UNION ALL ', q, format('SELECT type FROM %I.documents', s));
  END LOOP;
  IF q IS NOT NULL THEN
    RETURN QUERY EXECUTE 'SELECT type, count(*) FROM (' || q || ') d GROUP BY type ORDER BY type';
  END IF;
END $$;

CREATE OR REPLACE FUNCTION db_directory.spGetDocumentType(Type text)
RETURNS TABLE("Classification" text) LANGUAGE sql AS $$
  SELECT classification FROM db_directory.documenttypes WHERE upper(type) = upper($1);
$$;

-- SQL Server stand-in's schema (PostgreSQL dialect): master and db_directory tables.
CREATE SCHEMA IF NOT EXISTS master;
CREATE SCHEMA IF NOT EXISTS db_directory;

CREATE TABLE IF NOT EXISTS db_directory.companies (
  guid_company uuid PRIMARY KEY,
  version text, nombre_empresa text, rfc text,
  db_documents_metadata text, db_documents_content text,
  db_others_metadata text, db_others_content text,
  accesibility text, alias text, company_path text,
  syncronized timestamp, time_stamp timestamp);

CREATE TABLE IF NOT EXISTS db_directory.owners (
  guid_owner uuid, guid_company uuid,
  application_type text, member_type text, can_read int, can_write int,
  PRIMARY KEY (guid_owner, guid_company));

CREATE TABLE IF NOT EXISTS db_directory.processcontrol (
  guid_process uuid PRIMARY KEY, guid_company uuid, process_type int,
  progress int, status text, total_docs int, migrated_docs bigint, updated timestamp);

CREATE TABLE IF NOT EXISTS db_directory.documenttypes (
  type text PRIMARY KEY, classification text);

INSERT INTO db_directory.documenttypes VALUES
  ('XML', 'document'), ('PDF', 'document'), ('OTHER', 'other'), ('CERTIFICATE', 'other')
ON CONFLICT DO NOTHING;

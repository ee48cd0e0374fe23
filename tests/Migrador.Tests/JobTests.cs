using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DSLCommon.Parameters;
using DSLCommon.semaphore;
using DSLCommon.SQLStorage;
using Xunit;

namespace Migrador.Tests
{
    /// <summary>
    /// The common databases, and one migration of the sample index that the tests below read.
    /// </summary>
    public class MigratedSample
    {
        public readonly string company = Guid.NewGuid().ToString();
        public readonly string processID = Guid.NewGuid().ToString();
        public readonly string instance;
        public readonly string status;

        public MigratedSample()
        {
            new Migrador().installCommonDB();
            instance = Sample.copy(company, company);
            Directory.CreateDirectory(Path.Combine(instance, company + "_SQL"));
            status = Sample.migrate(instance, company, processID);
        }
    }

    public class JobTests : IClassFixture<MigratedSample>
    {
        private readonly MigratedSample sample;

        public JobTests(MigratedSample sample)
        {
            this.sample = sample;
        }

        [Fact]
        public void installCommonDB_installsTheDirectory()
        {
            Assert.True(new Migrador().installCommonDB());
            Assert.Equal($"other_{sample.company}_content", Database.SQLProvider.Instance.getDBNames(sample.company, SqlConnector.getConnectionString("DB_Directory")).otherContent);
        }

        [Fact]
        public void constructor_acceptsTheIndex_andPublishesAFailure()
        {
            string company = Guid.NewGuid().ToString(), processID = Guid.NewGuid().ToString();
            string instance = Sample.copy(company, company);
            Assert.Equal("XAXX010101000", new Migrador(new InputDataMigrate { guidempresa = company }, instance, processID).RFCIndex);

            File.Delete(Path.Combine(instance, company, "ism.bak"));
            Assert.True(ProviderLock.getProcessMigrate(company));
            Exception error = Assert.Throws<Exception>(() => new Migrador(new InputDataMigrate { guidempresa = company }, instance, processID));
            Assert.Contains("El archivo ISM.bak no se encontró", error.Message);
            Assert.Equal("0|0|0|||" + error.Message, ProviderDictionary.getValueDictionaryProcess(processID));
            Assert.True(ProviderLock.getProcessMigrate(company));
        }

        [Fact]
        public void migrate_migratesTheSampleIndex()
        {
            string c = sample.company;
            Assert.Equal("0|0|0|||", sample.status);
            var entry = Assert.Single(Sample.query("DB_Directory", "SELECT * FROM companies"), row => row["guid_company"] == c);
            Assert.Equal(new[] { "XAXX010101000", "Empresa Demo", "/empresas/demo", $"document_{c}_metadata", $"document_{c}_content", $"other_{c}_metadata", $"other_{c}_content" },
                new[] { "rfc", "nombre_empresa", "company_path", "db_documents_metadata", "db_documents_content", "db_others_metadata", "db_others_content" }.Select(column => entry[column]));
            Assert.Equal(new[] { "a1b2c3d4-0000-4000-8000-000000000001 SACI User 1 1", "a1b2c3d4-0000-4000-8000-000000000002 PORTAL Group 1 0" },
                Sample.query("DB_Directory", "SELECT * FROM owners").Where(row => row["guid_company"] == c).OrderBy(row => row["guid_owner"])
                    .Select(row => string.Join(" ", row["guid_owner"], row["application_type"], row["member_type"], row["can_read"], row["can_write"])));
            var process = Assert.Single(Sample.query("DB_Directory", "SELECT * FROM processcontrol"), row => row["guid_process"] == sample.processID);
            Assert.Equal("4 3", process["total_docs"] + " " + process["migrated_docs"]);

            Assert.Contains(Sample.query($"document_{c}_metadata", "SELECT guid FROM documents"), row => row["guid"] == "11111111-1111-4111-8111-111111111111");
            var others = Sample.query($"other_{c}_metadata", "SELECT guid, key FROM documents").ToDictionary(row => row["guid"], row => row["key"]);
            Assert.Equal("secreto-de-prueba", others["33333333-3333-4333-8333-333333333333"]);
            Assert.True(others.ContainsKey("22222222-2222-4222-8222-222222222222"));
            Assert.Contains("<Factura Folio=\"1\"", content($"document_{c}_content", "11111111-1111-4111-8111-111111111111"));
            Assert.Equal(string.Concat(Enumerable.Repeat("%PDF-1.4 contrato de prueba ", 120)), content($"other_{c}_content", "22222222-2222-4222-8222-222222222222"));
            var relation = Assert.Single(Sample.query($"other_{c}_metadata", "SELECT * FROM relations"));
            Assert.Equal("22222222-2222-4222-8222-222222222222 33333333-3333-4333-8333-333333333333", relation["guid"] + " " + relation["related_guid"]);
            Assert.Contains(Sample.query($"other_{c}_metadata", "SELECT file_name FROM migradorlog"), row => row["file_name"].EndsWith("roto.XML"));
            Assert.False(Directory.Exists(Path.Combine(sample.instance, c + "_SQL")));

            // Without its synchronized date the company cannot be registered, and the migration stops.
            string unsynced = Guid.NewGuid().ToString(), instance = Sample.copy(unsynced, unsynced), descriptor = Path.Combine(instance, unsynced, "ism.bak");
            File.WriteAllText(descriptor, File.ReadAllText(descriptor).Replace("<synchronized>2026-01-10T08:00:00</synchronized>", ""));
            Assert.Equal("0|0|0|||Error Insertando Nuevo Owner", Sample.migrate(instance, unsynced, Guid.NewGuid().ToString()));
        }

        [Fact]
        public void migrate_backupSourceAndRestore_landUnderTheCallersCompany()
        {
            string backup = Guid.NewGuid().ToString(), restore = Guid.NewGuid().ToString();
            Assert.Equal("0|0|0|||", Sample.migrate(Sample.copy(backup, Guid.NewGuid().ToString()), backup, Guid.NewGuid().ToString(), backup: true));
            Assert.Equal("0|0|0|||", Sample.migrate(Sample.copy(restore, Guid.NewGuid().ToString()), restore, Guid.NewGuid().ToString(), restore: true));

            var entries = Sample.query("DB_Directory", "SELECT * FROM companies");
            Assert.Equal($"document_{backup}_metadata", Assert.Single(entries, row => row["guid_company"] == backup)["db_documents_metadata"]);
            Assert.Equal($"other_{restore}_metadata_tmp", Assert.Single(entries, row => row["guid_company"] == restore)["db_others_metadata"]);
            Assert.Single(Sample.query($"document_{backup}_metadata", "SELECT guid FROM documents"));
            Assert.Equal(2, Sample.query($"other_{restore}_metadata_tmp", "SELECT guid FROM documents").Count);
        }

        [Fact]
        public void cancelMigrate_cancelsARunningMigration()
        {
            string company = Guid.NewGuid().ToString(), processID = Guid.NewGuid().ToString();
            string instance = Sample.copy(company, company), docs = Path.Combine(instance, company, "docs");
            for (int i = 0; i < 400; i++)
            {
                File.Copy(Path.Combine(docs, "2026", "01", "factura.XML"), Path.Combine(docs, $"copia{i}.XML"));
            }

            new Migrador(new InputDataMigrate { guidempresa = company }, instance, processID).Migrate(processID);
            for (int i = 0; i < 6000 && !Sample.query("DB_Directory", "SELECT guid_process, status FROM processcontrol").Any(row => row["guid_process"] == processID && row["status"] == "Migrate"); i++)
            {
                Thread.Sleep(20);
            }
            // The host cancels from a request of its own, through another instance, while documents are extracted.
            Assert.True(new Migrador().cancelMigrate(company, processID));
            Assert.DoesNotContain(Sample.query("DB_Directory", "SELECT guid_company FROM companies"), row => row["guid_company"] == company);
            Assert.Equal("0|0|0|||", Sample.status(processID));
            Assert.True(ProviderLock.getProcessMigrate(company));
            Assert.False(new Migrador().cancelMigrate(company, processID));
        }

        [Fact]
        public void parseDocument_migratesAGoodExport_andLogsABrokenOne()
        {
            string c = sample.company, folder = Directory.CreateDirectory(Path.Combine(sample.instance, "extra")).FullName;
            string good = Path.Combine(folder, "nueva.XML"), broken = Path.Combine(folder, "rota.XML");
            File.WriteAllText(good, File.ReadAllText(Path.Combine(Sample.Folder, "docs", "2026", "01", "factura.XML")).Replace("11111111-1111-4111-8111-111111111111", "55555555-5555-4555-8555-555555555555"));
            File.WriteAllText(broken, "<DocumentExport><Metadata Type=");
            var extractor = new Extractor.DocumentExtractor(c, ConfigurationManager.AppSettings["DBServerName"], ConfigurationManager.AppSettings["DBUserName"], ConfigurationManager.AppSettings["DBPassword"]);

            Assert.True(extractor.parseDocument(good));
            Assert.Contains(Sample.query($"document_{c}_metadata", "SELECT guid FROM documents"), row => row["guid"] == "55555555-5555-4555-8555-555555555555");
            Assert.False(extractor.parseDocument(broken));
            Assert.Contains(Sample.query($"other_{c}_metadata", "SELECT file_name FROM migradorlog"), row => row["file_name"] == broken);
        }

        private static string content(string catalog, string guid)
        {
            string hex = Sample.query(catalog, "SELECT guid_document, content FROM contents").Single(row => row["guid_document"] == guid)["content"];
            return Encoding.UTF8.GetString(Convert.FromHexString(hex.Substring(2)));
        }
    }
}

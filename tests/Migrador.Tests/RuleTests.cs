using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DSLCommon.Parameters;
using DSLCommon.semaphore;
using Migrador.Entities;
using Migrador.Helper;
using Xunit;

namespace Migrador.Tests
{
    public class RuleTests
    {
        [Theory]
        [InlineData("folder", "El índice de Lucene no es un tipo Guid")]
        [InlineData("docs", "La carpeta Docs de Lucene no existe")]
        [InlineData("descriptor", "ISM.bak is corrupted")]
        public void constructor_rejectsAnIndex_andPublishesTheError(string fault, string error)
        {
            string company = fault == "folder" ? "empresa" : Guid.NewGuid().ToString(), processID = Guid.NewGuid().ToString();
            string instance = Sample.copy(company, fault == "descriptor" ? Guid.NewGuid().ToString() : company);
            if (fault == "docs")
            {
                Directory.Delete(Path.Combine(instance, company, "docs"), true);
            }
            Exception exception = Assert.Throws<Exception>(() => new Migrador(new InputDataMigrate { guidempresa = company }, instance, processID));
            Assert.Equal(error, exception.Message);
            Assert.Equal("0|0|0|||" + error, ProviderDictionary.getValueDictionaryProcess(processID));
        }

        [Fact]
        public void documentHelper_readsOtherAndXmlContent_andChecksNames()
        {
            DocumentHelper helper = DocumentHelper.Instance;
            List<string> type = new List<string> { "Type" };
            Dictionary<string, string> attributes;
            string other = Path.Combine(Sample.Folder, "docs", "2026", "02", "contrato.XML");

            string base64 = helper.getDocument(other, "Document", "Other", type, out attributes);
            Assert.Equal("pdf", attributes["Type"]);
            Assert.StartsWith("%PDF-1.4 contrato", Encoding.UTF8.GetString(Convert.FromBase64String(base64)));
            Assert.StartsWith("<Content>", helper.getDocument(other, "Document", "other", type, out attributes));
            Assert.Equal("<Factura Folio=\"1\" Total=\"100.00\" />", helper.getDocument(Path.Combine(Sample.Folder, "docs", "2026", "01", "factura.XML"), "Document", "Xml", type, out attributes));
            Assert.Empty(helper.getNodeAttributes(Path.Combine(Sample.Folder, "docs", "2026", "02", "roto.XML"), "Metadata", type));

            Assert.True(helper.isNameValid("contrato.PDF"));
            Assert.False(helper.isNameValid("audio.mp3"));
            Assert.False(helper.isNameValid("contrato"));
        }

        [Fact]
        public void cancellationHelper_keepsTheFirstEntry_andRegistersAnIdAskedForBefore()
        {
            string id = Guid.NewGuid().ToString(), unknown = Guid.NewGuid().ToString();
            CancellationEntity first = new CancellationEntity();
            CancellationHelper.setCancellation(id, first);
            CancellationHelper.setCancellation(id.ToUpper(), new CancellationEntity());
            Assert.Same(first, CancellationHelper.getCancellation(id));

            Assert.Null(CancellationHelper.getCancellation(unknown));
            CancellationEntity later = new CancellationEntity();
            CancellationHelper.setCancellation(unknown, later);
            Assert.Same(later, CancellationHelper.getCancellation(unknown));
            Assert.True(CancellationHelper.removeCancellation(id));
            Assert.False(CancellationHelper.removeCancellation(id));
        }

        [Fact]
        public void ismBakHelper_readsTheDescriptor()
        {
            ISMBakHelper helper = new ISMBakHelper(Path.Combine(Sample.Folder, "ism.bak"));
            Assert.Equal(Sample.Company, helper.getISMNode("guid"));
            Assert.Null(helper.getISMNode("missing"));
            Assert.Equal(new[] { "RFC XAXX010101000", "COMPANY_NAME Empresa Demo", "COMPANY_PATH /empresas/demo" }, helper.getMemberTagsNode().Select(tag => read(tag, "key value")));
            Assert.Equal(new[] { "SACI a1b2c3d4-0000-4000-8000-000000000001 User true true", "PORTAL a1b2c3d4-0000-4000-8000-000000000002 Group true false" },
                helper.getSecurityIndexes().Select(owner => read(owner, "application guidOwner type read write")));
        }

        // The readers' items are anonymous, so another assembly reads them through reflection.
        private static string read(object item, string names)
        {
            return string.Join(" ", names.Split(' ').Select(name => item.GetType().GetProperty(name).GetValue(item)));
        }
    }
}

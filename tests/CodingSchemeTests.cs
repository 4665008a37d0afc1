/*
 * Drives the coding-scheme imports through the WCF client of the shared service fixture and checks
 * the answer's MESSAGE rows, the console notifications and the rows stored in PostgreSQL. Refused
 * files are checked one primary check at a time, and a file that fails a later concept check must
 * leave no coding scheme row behind.
 */
using System.Collections.Generic;
using System.Data;
using Xunit;
using static MinoTia.EVS.CTSService.Tests.Helpers;

namespace MinoTia.EVS.CTSService.Tests
{
    [Collection("service")]
    public class CodingSchemeTests
    {
        private readonly ServiceFixture service;

        public CodingSchemeTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void PrimaryChecksRefuseTheFile()
        {
            // A null buffer counts as an empty file; each refusal comes back as a single FATAL
            // ERROR message.
            Assert.Equal(new[] { "The Excel file size received by server is 0!" }, Messages(service.Client.ImportCSfromXSLSimple(null), "FATAL ERROR"));
            Assert.Equal(new[] { "Coding Scheme Sheet does not exists in Excel File!" },
                Messages(service.Client.ImportCSfromXSLSimple(Workbook("Sheet1", new[] { "CodingSchemeID" })), "FATAL ERROR"));
            Assert.Equal(new[] { "Column ConceptDescription does not exist in excel sheet!" },
                Messages(service.Client.ImportCSfromXSLSimple(Workbook("Coding Scheme", new[] { "CodingSchemeID", "CodingSchemeName", "Language", "ConceptCode" })), "FATAL ERROR"));
            // Row numbers count the header as row 1, so the first concept row is row 2.
            Assert.Equal(new[] { "Value 1.x for column CodingSchemeID (row = 2) does not match the regular expression [0-9]+(.[0-9]+)* !" },
                Messages(service.Client.ImportCSfromXSLSimple(CodingSchemeWorkbook("1.x", "S", new[] { "A", "a" })), "FATAL ERROR"));
        }

        [Fact]
        public void ImportCSfromXSLSimpleStoresTheSchemeAndNotifies()
        {
            string id = UniqueId(), name = Unique("CS");
            // Concept cells follow CodingSchemeWorkbook's columns: code, description, then
            // ParentConcept and Color, so B and 12345 get A as parent and B the color blue.
            byte[] file = CodingSchemeWorkbook(id, name, new[] { "A", "Animal" }, new[] { "B", "Bird", "A", "blue" }, new[] { "12345", "Number", "A" });
            DataSet answer = null;

            Assert.Contains("Notification: code system " + id + " create", Console(() => answer = service.Client.ImportCSfromXSLSimple(file)));
            Assert.Empty(Messages(answer, "FATAL ERROR"));
            Assert.Empty(Messages(answer, "NOTIFY"));
            // The expected order puts 12345 ahead of A and B, as a text sort of the codes does.
            Assert.Equal(new[] { "12345|Number", "A|Animal", "B|Bird" }, Query("SELECT conceptcode, conceptdescription FROM dbo.concept WHERE codingschemename = @p0 ORDER BY 1", name));
            // Each ParentConcept becomes a hassubtype relation from the parent to the child, and
            // the Color column a property named color.
            Assert.Equal(new[] { "hassubtype|A|12345", "hassubtype|A|B" }, Query("SELECT relationname, sourcecode, targetcode FROM dbo.conceptrelation WHERE codingschemename = @p0 ORDER BY 3", name));
            Assert.Equal(new[] { "B|color|blue" }, Query("SELECT conceptcode, propertyname, propertyvalue FROM dbo.conceptproperty WHERE codingschemename = @p0", name));

            // Importing the same file again reports an update instead of a create.
            Assert.Contains("Notification: code system " + id + " update", Console(() => service.Client.ImportCSfromXSLSimple(file)));

            // a sheet named without the space is listed unquoted, as CodingScheme$
            Assert.Empty(Messages(service.Client.ImportCSfromXSLSimple(Workbook("CodingScheme",
                new[] { "CodingSchemeID", "CodingSchemeName", "Language", "ConceptCode", "ConceptDescription" }, new[] { id, name, "en", "A", "Animal" })), "FATAL ERROR"));
        }

        [Fact]
        public void ImportCSfromXSLRefusesAStoredSchemeName()
        {
            string name = Unique("CS");
            byte[] file = CodingSchemeWorkbook(UniqueId(), name, new[] { "A", "Animal" });

            Assert.True(service.Client.ImportCSfromXSL(file, new List<string> { name }));
            Assert.Equal(new[] { "A" }, Query("SELECT conceptcode FROM dbo.concept WHERE codingschemename = @p0", name));
            // The second call returns false because the scheme name is already stored.
            Assert.False(service.Client.ImportCSfromXSL(file, new List<string> { name }));
        }

        [Fact]
        public void AParentThatIsNoConceptStoresNothing()
        {
            string name = Unique("CS");
            DataSet answer = service.Client.ImportCSfromXSLSimple(CodingSchemeWorkbook(UniqueId(), name, new[] { "A", "Animal" }, new[] { "B", "Bird", "Z" }));

            // B is the second concept, so it sits in sheet row 3; the failure also keeps the
            // scheme's own row out of dbo.codingscheme.
            Assert.Equal(new[] { "Row 3: Z in column rel:hassubtype is no concept of coding scheme " + name }, Messages(answer, "FATAL ERROR"));
            Assert.Empty(Query("SELECT * FROM dbo.codingscheme WHERE codingschemename = @p0", name));
        }
    }
}

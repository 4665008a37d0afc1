using System.Linq;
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
            Assert.Equal(new[] { "The Excel file size received by server is 0!" }, Messages(service.Client.ImportCSfromXSLSimple(null), "FATAL ERROR"));
            Assert.Equal(new[] { "Coding Scheme Sheet does not exists in Excel File!" },
                Messages(service.Client.ImportCSfromXSLSimple(Workbook("Sheet1", new[] { "CodingSchemeID" })), "FATAL ERROR"));
            Assert.Equal(new[] { "Column ConceptDescription does not exist in excel sheet!" },
                Messages(service.Client.ImportCSfromXSLSimple(Workbook("Coding Scheme", new[] { "CodingSchemeID", "CodingSchemeName", "Language", "ConceptCode" })), "FATAL ERROR"));
            Assert.Equal(new[] { "Value 1.x for column CodingSchemeID (row = 2) does not match the regular expression [0-9]+(.[0-9]+)* !" },
                Messages(service.Client.ImportCSfromXSLSimple(Workbook("Coding Scheme",
                    new[] { "CodingSchemeID", "CodingSchemeName", "Language", "ConceptCode", "ConceptDescription" },
                    new[] { "1.x", "S", "en", "A", "a" })), "FATAL ERROR"));
        }
    }
}

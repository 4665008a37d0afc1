/*
 * Builds small UMLS RRF file sets in memory, sends them through ImportRRFFiles and checks the
 * coding scheme, its concepts and its hassubtype hierarchy in PostgreSQL, or the messages when a
 * needed file is missing.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using Xunit;
using static MinoTia.EVS.CTSService.Tests.Helpers;

namespace MinoTia.EVS.CTSService.Tests
{
    [Collection("service")]
    public class RrfTests
    {
        private readonly ServiceFixture service;

        public RrfTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>RRF lines: each row's fields by their number (from 1), the rest empty.</summary>
        private static byte[] Rrf(params (int field, string value)[][] rows)
        {
            return Encoding.UTF8.GetBytes(string.Concat(rows.Select(row =>
            {
                // At least 20 fields, so a row such as (4, sab), (20, ENG) fills fields 4 and 20
                // and leaves the rest null, which string.Join writes as empty.
                string[] fields = new string[Math.Max(20, row.Max(f => f.field))];
                foreach ((int field, string value) in row)
                    fields[field - 1] = value;
                // Every line ends in a pipe after its last field.
                return string.Join("|", fields) + "|\n";
            })));
        }

        /// <summary>Atoms A1 (100 Root), A2 and A3 (200, A3 preferred), A4 (300): 100 is the parent of 200, 200 of 300.</summary>
        private DataSet Import(string sab, bool withMrsab, bool withMap, bool fromRel)
        {
            // Field 7 marks the preferred atom, 8 the atom id, 12 the source, 14 the code and 15
            // the text; the X1 row belongs to another source and must not be imported.
            byte[] mrconso = Rrf(new[] { (7, "Y"), (8, "A1"), (12, sab), (14, "100"), (15, "Root") },
                new[] { (7, "N"), (8, "A2"), (12, sab), (14, "200"), (15, "Child (synonym)") },
                new[] { (7, "Y"), (8, "A3"), (12, sab), (14, "200"), (15, "Child") },
                new[] { (7, "Y"), (8, "A4"), (12, sab), (14, "300"), (15, "Grandchild") },
                new[] { (7, "Y"), (8, "X1"), (12, "OTHER"), (14, "999"), (15, "Elsewhere") });
            // Only the two PAR rows are expected as hassubtype relations; the CHD row from A1 to
            // A4 adds no 100|300 relation.
            byte[] mrrel = Rrf(new[] { (2, "A2"), (4, "PAR"), (6, "A1") }, new[] { (2, "A4"), (4, "PAR"), (6, "A3") }, new[] { (2, "A1"), (4, "CHD"), (6, "A4") });
            // The same hierarchy by atom: field 4 gives the parent of the atom in field 2.
            byte[] mrhier = Rrf(new[] { (2, "A2"), (4, "A1") }, new[] { (2, "A4"), (4, "A2") });
            // fromRel sends either MRREL or MRHIER and null for the other; the map line gives the
            // source the id 2.16.999.7.
            return service.Client.ImportRRFFiles(Encoding.UTF8.GetBytes(sab + "\n"), withMrsab ? Rrf(new[] { (4, sab), (20, "ENG") }) : null,
                mrconso, Rrf(new[] { (1, "REL") }), fromRel ? mrrel : null, fromRel ? null : mrhier,
                withMap ? Encoding.UTF8.GetBytes(sab + "|2.16.999.7\n") : null);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ImportRRFFilesStoresTheSchemeAndItsHierarchy(bool fromRel)
        {
            string sab = Unique("SAB");

            Assert.Empty(Messages(Import(sab, true, true, fromRel), "FATAL ERROR"));
            Assert.Equal(new[] { "2.16.999.7|ENG" }, Query("SELECT codingschemeid, language FROM dbo.codingscheme WHERE codingschemename = @p0", sab));
            Assert.Equal(new[] { "100|Root", "200|Child", "300|Grandchild" }, Query("SELECT conceptcode, conceptdescription FROM dbo.concept WHERE codingschemename = @p0 ORDER BY 1", sab));
            Assert.Equal(new[] { "100|200", "200|300" }, Query("SELECT sourcecode, targetcode FROM dbo.conceptrelation WHERE codingschemename = @p0 AND relationname = 'hassubtype' ORDER BY 1", sab));
        }

        [Fact]
        public void IncompleteSetsStoreNothing()
        {
            string sab = Unique("SAB");

            Assert.Equal(new[] { "Source " + sab + " is missing from UMLS_SAB_ISO_Map.txt!" }, Messages(Import(sab, true, false, false), "FATAL ERROR"));
            Assert.Equal(new[] { "MRSAB.rrf, MRDOC.rrf and MRCONSO.rrf should be suplly!" }, Messages(Import(sab, false, true, false), "PARAMETER ERROR"));
            Assert.Empty(Query("SELECT * FROM dbo.codingscheme WHERE codingschemename = @p0", sab));
        }
    }
}

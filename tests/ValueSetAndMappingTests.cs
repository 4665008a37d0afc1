/*
 * Tests the value-set and code-map imports against coding schemes each test first stores through
 * the service, checking messages, notifications and stored rows in PostgreSQL, and that a
 * reference to an unknown scheme or code system stores nothing. One test also calls CTSImportImpl
 * directly with a stream that cannot seek.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Xunit;
using static MinoTia.EVS.CTSService.Tests.Helpers;

namespace MinoTia.EVS.CTSService.Tests
{
    [Collection("service")]
    public class ValueSetAndMappingTests
    {
        /// <summary>
        /// Header row of a value-set sheet; data rows may stop early, leaving the last columns
        /// empty.
        /// </summary>
        private static readonly string[] valueSetColumns = { "VocabularyDomainName", "appliesInContext", "valueSetId", "valueSetName",
            "codingSchemeName", "IncludeValueSet", "referencesConceptCode", "RelationName", "IncludeReferencedCode" };
        private static readonly string[] mappingColumns = { "MapName", "Description", "FromCodeSystem", "ToCodeSystem", "FromConceptCode", "ToConceptCode", "Quality", "Status" };
        private readonly ServiceFixture service;

        public ValueSetAndMappingTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>A scheme whose concept A has the subtypes B and D, and B the subtype C.</summary>
        private static byte[] SchemeFile(string id, string name)
        {
            return CodingSchemeWorkbook(id, name, new[] { "A", "Animal" }, new[] { "B", "Bird", "A" }, new[] { "C", "Crow", "B" }, new[] { "D", "Dog", "A" });
        }

        private string StoredScheme(string id)
        {
            string name = Unique("CS");
            // Fails the calling test at once if the scheme import reports a fatal error, so later
            // checks always run against a stored scheme.
            Assert.Empty(Messages(service.Client.ImportCSfromXSLSimple(SchemeFile(id, name)), "FATAL ERROR"));
            return name;
        }

        [Fact]
        public void ImportVSfromXLSSimpleStoresTheValueSetAndNotifies()
        {
            string id = UniqueId(), scheme = StoredScheme(id), valueSet = Unique("VS");
            // IncludeValueSet is left null, and the row ends after referencesConceptCode B.
            byte[] file = Workbook("ValueSet", valueSetColumns, new[] { "Animals", "ctx", valueSet, "Some animals", scheme, null, "B" });
            DataSet answer = null;

            Assert.Contains("Notification: value set " + valueSet + " create", Console(() => answer = service.Client.ImportVSfromXLSSimple(file)));
            Assert.Empty(Messages(answer, "FATAL ERROR"));
            Assert.Equal(new[] { "Some animals|Animals|ctx" }, Query("SELECT valuesetname, vocabularydomainname, appliesincontext FROM dbo.valueset WHERE valuesetid = @p0", valueSet));
            Assert.Equal(new[] { scheme + "|B" }, Query("SELECT codingschemename, referencesconceptcode FROM dbo.valuesetentry WHERE valuesetid = @p0", valueSet));

            // a value set over a scheme that is imported again is updated too
            Assert.Contains("Notification: value set " + valueSet + " update", Console(() => service.Client.ImportCSfromXSLSimple(SchemeFile(id, scheme))));
        }

        [Fact]
        public void ImportVSfromXSLExpandsTheListedValueSets()
        {
            string scheme = StoredScheme(UniqueId()), valueSet = Unique("VS");
            // Expanding A by hasSubtype with IncludeReferencedCode no leaves A out and follows
            // subtypes transitively, giving B, C under B, and D.
            byte[] file = Workbook("ValueSet", valueSetColumns, new[] { "Animals", "ctx", valueSet, "Subtypes of A", scheme, null, "A", "hasSubtype", "no" });

            Assert.True(service.Client.ImportVSfromXSL(file, new List<string> { valueSet }));
            // rowid numbers the expansion from 1 in the expected order B, C, D.
            Assert.Equal(new[] { "1|B", "2|C", "3|D" }, Query("SELECT rowid, conceptcode FROM dbo.valuesetexpansion WHERE valuesetid = @p0 ORDER BY rowid", valueSet));
            // With an unknown scheme and an empty list of value-set ids the call returns false.
            Assert.False(service.Client.ImportVSfromXSL(Workbook("ValueSet", valueSetColumns, new[] { "Animals", "ctx", Unique("VS"), "None", "NoSuchScheme", null, "A" }), new List<string>()));

            // the class call copies a stream that cannot seek and hands out fewer bytes than asked, as a network stream does
            Assert.True(new CTSImportImpl().ImportVSfromXSLStream(new NetworkLikeStream(file), file.Length));
        }

        private class NetworkLikeStream : MemoryStream
        {
            public NetworkLikeStream(byte[] bytes) : base(bytes) { }
            public override bool CanSeek { get { return false; } }
            /// <summary>
            /// Length and Position throw and CanSeek is false, so the size is known only from the
            /// argument the test passes.
            /// </summary>
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            /// <summary>
            /// Each read gives at most 1000 bytes, so a larger workbook takes several reads.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) { return base.Read(buffer, offset, Math.Min(count, 1000)); }
        }

        [Fact]
        public void AValueSetOverAnUnknownSchemeStoresNothing()
        {
            string valueSet = Unique("VS");
            DataSet answer = service.Client.ImportVSfromXLSSimple(Workbook("ValueSet", valueSetColumns, new[] { "Animals", "ctx", valueSet, "None", "NoSuchScheme", null, "A" }));

            Assert.Equal(new[] { "Coding scheme NoSuchScheme of value set " + valueSet + " is not stored" }, Messages(answer, "FATAL ERROR"));
            Assert.Empty(Query("SELECT * FROM dbo.valueset WHERE valuesetid = @p0", valueSet));
        }

        [Fact]
        public void ImportCodeMappingSimpleStoresTheMap()
        {
            string toId = UniqueId(), from = StoredScheme(UniqueId()), to = StoredScheme(toId), map = Unique("Map");
            // The second row leaves Description and both code systems empty and only adds an entry
            // to the same map.
            byte[] file = Workbook("Sheet1", mappingColumns,
                new[] { map, "Animals to animals", from, toId, "A", "B", "exact", "active" },
                new[] { map, null, null, null, "C", "D", "broad", "draft" });

            // Unlike the other operations here, the mapping goes in as a stream.
            DataSet answer = service.Client.ImportCodeMappingSimple(new MemoryStream(file));

            Assert.Empty(Messages(answer, "FATAL ERROR"));
            // ToCodeSystem was given as the scheme's id, yet the stored map holds its name, like
            // FromCodeSystem.
            Assert.Equal(new[] { "Animals to animals|" + from + "|" + to }, Query("SELECT description, fromcodesystem, tocodesystem FROM dbo.codemap WHERE mapname = @p0", map));
            Assert.Equal(new[] { "A|B|exact|active", "C|D|broad|draft" }, Query("SELECT fromconceptcode, toconceptcode, quality, status FROM dbo.codemapentry WHERE mapname = @p0 ORDER BY 1", map));
        }

        [Fact]
        public void AMapOverAnUnknownCodeSystemStoresNothing()
        {
            string from = StoredScheme(UniqueId()), map = Unique("Map");
            // The row ends after the codes, so Quality and Status are empty; 9.9.9.9.9 is an id no
            // test stores.
            DataSet answer = service.Client.ImportCodeMappingSimple(new MemoryStream(Workbook("Sheet1", mappingColumns, new[] { map, "d", from, "9.9.9.9.9", "A", "B" })));

            Assert.Equal(new[] { "Code system 9.9.9.9.9 of map " + map + " is not stored" }, Messages(answer, "FATAL ERROR"));
            Assert.Empty(Query("SELECT * FROM dbo.codemap WHERE mapname = @p0", map));
        }
    }
}

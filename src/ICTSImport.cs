/*
 * Declares the WCF contract of the import service: workbook, RRF or mapping data goes in, and each
 * operation answers with a DataSet of results or a success flag.
 */
using System;
using System.Data;
using System.IO;
using System.ServiceModel;
using System.Collections.Generic;

namespace MinoTia.EVS.CTSImport
{
    [ServiceContract]
    public interface ICTSImport
    {
        [OperationContract]
        DataSet ImportCSfromXSLSimple(byte[] buffer);

        [OperationContract]
        DataSet ImportVSfromXLSSimple(byte[] buffer);

        /// <summary>
        /// The only operation that takes its file as a Stream rather than a byte array.
        /// </summary>
        [OperationContract]
        DataSet ImportCodeMappingSimple(Stream inMapping);

        [OperationContract]
        DataSet ImportRRFFiles(byte[] flatfileCodingScheme, byte[] flatFileMRSABFile, byte[] flatFileMRCONSOFile, byte[] flatFileMRDOCFile, byte[] flatFileMRRELFile, byte[] flatFileMRHIERFile, byte[] flatFileUMLS_SAB_ISO_MapFile);

        [OperationContract]
        bool ImportCSfromXSL(byte[] xslCSFile, List<String> codingSchemeNames);

        [OperationContract]
        bool ImportVSfromXSL(byte[] xslVSFile, List<String> vsIDsList);
    }
}

/*
 * Plain data records for a fiscal document and for the attempts, events and email sends that each
 * carry a FiscalDocumentId string. Each of the four classes gives a new instance a 32-character
 * hex Id from a fresh GUID and a UTC CreatedAt. FiscalDocument starts with type "nfce", mode
 * "normal", type 1 and status "preparada"; its other text fields default to empty strings rather
 * than null. Its sale, type, series, number and related-document fields are init-only, while
 * status, keys, paths, errors and attempt tracking stay settable. Events and email attempts are
 * fully init-only, but every FiscalAttempt field can change.
 */
namespace FenviBex.Models;
public sealed class FiscalDocument {
 public string Id{get;init;}=Guid.NewGuid().ToString("N");
 public string SaleId{get;init;}="";
 public string DocumentType{get;init;}="nfce";
 public string EmissionMode{get;set;}="normal";
 public int EmissionType{get;set;}=1;
 public string Status{get;set;}="preparada";
 public int Series{get;init;}
 public int Number{get;init;}
 public int NumericCode{get;set;}
 /// <summary>
 /// These timestamps stay null until assigned, so a null value means that step has not been
 /// recorded.
 /// </summary>
 public DateTimeOffset? EmissionTime{get;set;}
 public DateTimeOffset? ContingencyAt{get;set;}
 public DateTimeOffset? AuthorizationAt{get;set;}
 public string RelatedDocumentId{get;init;}="";
 public string AccessKey{get;set;}="";
 public string Protocol{get;set;}="";
 public string XmlPath{get;set;}="";
 public string SignedXmlPath{get;set;}="";
 public string XmlHash{get;set;}="";
 public string ErrorCode{get;set;}="";
 public string ErrorMessage{get;set;}="";
 public string CancellationJustification{get;set;}="";
 public string BatchId{get;set;}="";
 public string Receipt{get;set;}="";
 public string ContingencyReason{get;set;}="";
 public DateTimeOffset? ProcessingStartedAt{get;set;}
 public DateTimeOffset? LastAttemptAt{get;set;}
 public int AttemptCount{get;set;}
 public DateTimeOffset CreatedAt{get;init;}=DateTimeOffset.UtcNow;
 public DateTimeOffset? UpdatedAt{get;set;}
}
public sealed class FiscalAttempt {
 public string Id{get;set;}=Guid.NewGuid().ToString("N");
 public string FiscalDocumentId{get;set;}="";
 public string Status{get;set;}="";
 public string ErrorCode{get;set;}="";
 public string ErrorMessage{get;set;}="";
 public string AccessKey{get;set;}="";
 public string Protocol{get;set;}="";
 public string XmlPath{get;set;}="";
 public DateTimeOffset CreatedAt{get;set;}=DateTimeOffset.UtcNow;
}
public sealed class FiscalEventRecord {
 public string Id{get;init;}=Guid.NewGuid().ToString("N");
 public string FiscalDocumentId{get;init;}="";
 public string Type{get;init;}="";
 public string Status{get;init;}="";
 public string Code{get;init;}="";
 public string Message{get;init;}="";
 public string Protocol{get;init;}="";
 public string XmlPath{get;init;}="";
 public DateTimeOffset CreatedAt{get;init;}=DateTimeOffset.UtcNow;
}
public sealed class FiscalEmailAttempt {
 public string Id{get;init;}=Guid.NewGuid().ToString("N");
 public string FiscalDocumentId{get;init;}="";
 public string Recipient{get;init;}="";
 public string Status{get;init;}="";
 public string Error{get;init;}="";
 public DateTimeOffset CreatedAt{get;init;}=DateTimeOffset.UtcNow;
}

/*
 * Turns a sale's fiscal data into an editable draft and writes the edits back as a new sale
 * snapshot. FromSale flattens each item's effective fiscal data into string key/value fields by
 * serializing it to JSON and reading the top-level properties. It also copies the payments.
 * ApplyTo pairs draft items with the source sale's items by position, not by ProductId, so Items
 * must keep the sale's item order. Quantities, prices, totals and combo data always come from the
 * source. Only names, EANs, fiscal fields, payments and the nature of operation take the edited
 * values.
 */
using FenviBex.Data; using System.Text.Json;
namespace FenviBex.Models;
public sealed class FiscalCorrectionDraft {
 public string FiscalDocumentId{get;set;}="";
 public string SaleId{get;set;}="";
 public string NatureOperation{get;set;}="VENDA";
 public List<FiscalCorrectionItem> Items{get;set;}=[];
 public List<FiscalCorrectionPayment> Payments{get;set;}=[];
 public DateTimeOffset UpdatedAt{get;set;}=DateTimeOffset.UtcNow;
 public static FiscalCorrectionDraft FromSale(FiscalDocument document,SaleSnapshot sale){
  var draft=new FiscalCorrectionDraft{FiscalDocumentId=document.Id,SaleId=sale.Id,NatureOperation=sale.NatureOperation??"VENDA"};
  foreach(var item in sale.Items){
   var fields=new List<FiscalCorrectionField>();
   // JSON null becomes an empty string, and other values use their text form, so nested objects
   // keep their raw JSON. If parsing throws JsonException, the item keeps whatever fields were
   // read before the error, possibly none.
   try{using var doc=JsonDocument.Parse(item.EffectiveFiscal.ToJson());foreach(var p in doc.RootElement.EnumerateObject())fields.Add(new(){Key=p.Name,Value=p.Value.ValueKind==JsonValueKind.Null?"":p.Value.ToString()});}
   catch(JsonException){}
   draft.Items.Add(new(){ProductId=item.ProductId,Name=item.Name,Ean=item.Ean,Quantity=item.Quantity,UnitPrice=item.UnitPrice,Total=item.Total,Fields=fields});
  }
  draft.Payments=[.. sale.Payments.Select(x=>new FiscalCorrectionPayment{MethodId=x.MethodId,Name=x.Name,FiscalCode=x.FiscalCode,Amount=x.Amount})];
  return draft;
 }
 public SaleSnapshot ApplyTo(SaleSnapshot source){
  // A source item with no draft item at the same index is kept unchanged, and extra draft items
  // are ignored. The fiscal data is rebuilt from the fields' JSON, so every value, numbers
  // included, goes in as a string.
  var items=source.Items.Select((original,index)=>{var edited=index<Items.Count?Items[index]:null;if(edited==null)return original;var json=edited.ToFiscalJson();return new SaleSnapshotItem{ProductId=original.ProductId,Name=edited.Name.Trim(),Ean=edited.Ean.Trim(),Quantity=original.Quantity,UnitPrice=original.UnitPrice,Total=original.Total,ItemDiscount=original.ItemDiscount,ComboProductId=original.ComboProductId,ComboInstanceId=original.ComboInstanceId,ComboName=original.ComboName,Fiscal=ProductFiscalData.FromLegacyJson(json),FiscalJson=json,Complements=original.Complements,Inputs=original.Inputs};}).ToList();
  var payments=Payments.Select(x=>new SalePayment(x.MethodId,x.Name.Trim(),x.FiscalCode.Trim(),x.Amount)).ToList();
  // Cash received is the sum of the trimmed payments whose fiscal code is exactly "01".
  var cash=payments.Where(x=>x.FiscalCode=="01").Sum(x=>x.Amount);
  // Change is the total paid above the sale total and never goes below zero. For example, 50.00
  // paid on a 42.30 total gives 7.70, while 40.00 paid gives 0.
  return new SaleSnapshot{Id=source.Id,TerminalNumber=source.TerminalNumber,CashSessionId=source.CashSessionId,OperatorId=source.OperatorId,Operator=source.Operator,FiscalStatus=source.FiscalStatus,NatureOperation=NatureOperation.Trim(),Note=source.Note,DocumentType=source.DocumentType,DocumentName=source.DocumentName,DocumentModel=source.DocumentModel,Series=source.Series,Payments=payments,SaleNumber=source.SaleNumber,Date=source.Date,PaymentMethod=source.PaymentMethod,Items=items,Customer=source.Customer?.Clone(),Subtotal=source.Subtotal,Discount=source.Discount,SurchargeAmount=source.SurchargeAmount,Total=source.Total,CashReceived=cash,Change=Math.Max(0,payments.Sum(x=>x.Amount)-source.Total)};
 }
}
/// <summary>
/// ToDictionary throws on duplicate field keys. All values are strings, so each one is serialized
/// as a JSON string.
/// </summary>
public sealed class FiscalCorrectionItem{public int ProductId{get;set;}public string Name{get;set;}="";public string Ean{get;set;}="";public decimal Quantity{get;set;}public decimal UnitPrice{get;set;}public decimal Total{get;set;}public List<FiscalCorrectionField> Fields{get;set;}=[];public string ToFiscalJson()=>JsonSerializer.Serialize(Fields.ToDictionary(x=>x.Key,x=>(object)x.Value),SettingsStore.Json);}
public sealed class FiscalCorrectionField{public string Key{get;set;}="";public string Value{get;set;}="";}
public sealed class FiscalCorrectionPayment{public int MethodId{get;set;}public string Name{get;set;}="";public string FiscalCode{get;set;}="";public decimal Amount{get;set;}}

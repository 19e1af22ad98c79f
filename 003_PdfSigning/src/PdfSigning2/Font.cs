/*
 * Converts signing metadata and font and image resources into PDF objects owned by an
 * AcroFormSigner's document. SignatureReference, its subclasses ExtendedReference and
 * PreviewReference, and the SignatureReferenceSet that groups them round-trip through ToDictionary
 * and FromDictionary. Has* flags record which optional booleans were actually present.
 * SignatureDictionaryReference builds and parses a SigRef dictionary holding a transform method, a
 * placeholder digest and a data reference. ImageXObject, the ObjectWriterBase subclasses and
 * FontDictionary build a dictionary or stream and register it with signer.AddObject, then keep the
 * returned object and generation numbers so a later write passes them back.
 */
using System;
using System.Collections;
using App.CertificateStorage;
namespace PdfSigning2 {
/// <summary>
/// Each optional boolean is paired with a Has* flag, so "explicitly false" can be told apart from
/// "never set". Only set values are written, and FromDictionary sets a flag only when the key held
/// a value that passed the type check.
/// </summary>
internal class SignatureReference:CloneableBase {
public string Name="";
public System.Collections.Generic.IList<string> OperatingSystems=
new System.Collections.Generic.List<string>();
public DateTimeValue ModifiedDate;
public int Revision;
public int Version;
public bool PreRelease;
public bool HasPreRelease;
/// <summary>
/// Defaults to true while HasNonEFontNoWarn stays false, so the default value is never written out.
/// </summary>
public bool NonEFontNoWarn=true;
public bool HasNonEFontNoWarn;
public bool TrustedMode;
public bool HasTrustedMode;
/// <summary>
/// These setters are the way to make a boolean count: assigning the field directly leaves its Has*
/// flag false, and IsEmpty and ToDictionary then ignore it.
/// </summary>
public void SetPreRelease(bool value){PreRelease=value;HasPreRelease=true;}
public void SetTrustedMode(bool value){TrustedMode=value;HasTrustedMode=true;}
public void SetNonEFontNoWarn(bool value){NonEFontNoWarn=value;HasNonEFontNoWarn=true;}
/// <summary>
/// Returns every field to its constructor default and clears the list in place. FromDictionary
/// relies on this so keys missing from the input do not keep earlier values.
/// </summary>
public virtual void Reset(){
OperatingSystems.Clear();
Name="";
Revision=0;
Version=0;
PreRelease=false;
HasPreRelease=false;
NonEFontNoWarn=true;
HasNonEFontNoWarn=false;
TrustedMode=false;
HasTrustedMode=false;
ModifiedDate=null;}
/// <summary>
/// Looks only at presence, not boolean values: PreRelease=true with HasPreRelease=false still
/// counts as empty. A null or null-equivalent ModifiedDate counts as unset, via
/// PdfHelper.IsNullDate.
/// </summary>
public virtual bool IsEmpty(){
return Name.Length==0&&OperatingSystems.Count==0&&PdfHelper.IsNullDate(ModifiedDate)&&Revision==0&&Version==0&&!HasPreRelease&&!HasNonEFontNoWarn&&!HasTrustedMode;}
/// <summary>
/// Writes only keys with content: Name when non-empty, Date when not null, R and V when non-zero,
/// OS when the list has entries, and booleans only when their Has* flag is set.
/// </summary>
public virtual PdfDictionary ToDictionary(AcroFormSigner signer){
PdfDictionary dict=PdfDictionary.Create(signer.Document);
if(Name.Length>0){dict.SetName("Name",Name,false);}
ByteBuffer dateBuffer=new ByteBuffer();ByteBuffer textBuffer=new ByteBuffer();
if(!PdfHelper.IsNullDate(ModifiedDate)){
// Bit value 2 of the signer's Flags is passed through to the date writer. The date is formatted
// into one buffer and then wrapped as a text string in a second one.
bool flag=(signer.Flags&2)!=0;
PdfHelper.WriteDateValue(ModifiedDate,flag,dateBuffer);
PdfHelper.WriteTextString(dateBuffer.GetString(),textBuffer);
dict.SetBuffer("Date",textBuffer,false);}
if(Revision!=0){dict.SetInteger("R",Revision,false);}
if(HasPreRelease){dict.SetBoolean("PreRelease",PreRelease,false);}
if(OperatingSystems.Count>0){
PdfArray osArray=PdfArray.Create(signer.Document);
for(int i=0;i<OperatingSystems.Count;i++){
PdfHelper.WriteStringObject(osArray,OperatingSystems[i]);
}
osArray.SetFormatted(true);dict.AddEntry("OS",osArray);}
if(HasNonEFontNoWarn){dict.SetBoolean("NonEFontNoWarn",NonEFontNoWarn,false);}
if(HasTrustedMode){dict.SetBoolean("TrustedMode",TrustedMode,false);}
if(Version!=0){dict.SetInteger("V",Version,false);}
dict.SetAutoRebuild(true);
return dict;}
/// <summary>
/// Reset runs first, so a dictionary lacking for example "R" leaves Revision at 0 rather than at
/// its previous value.
/// </summary>
public virtual void FromDictionary(PdfDictionary dict){
Reset();
ByteBuffer buffer=new ByteBuffer();
Name=dict.GetStringValue("Name","",false);
// A missing Date key gives an empty buffer; the result of ParseDate on that text is then stored as
// ModifiedDate.
dict.GetBytesInto("Date",false,buffer);
string dateText=PdfHelper.ReadTextString(buffer.GetBytes());
ModifiedDate=PdfHelper.ParseDate(dateText);
Revision=dict.GetInteger("R",0,false);
Version=dict.GetInteger("V",0,false);
// Each boolean is read only when the stored object passes the type check that guards the
// PdfBoolean cast; any other value leaves the field and its Has* flag at their reset defaults.
PdfObject value=dict.GetValue("PreRelease");
if(PdfObject.IsType(value,2)){PreRelease=((PdfBoolean)value).IsTrue();HasPreRelease=true;}
value=dict.GetValue("NonEFontNoWarn");
if(PdfObject.IsType(value,2)){NonEFontNoWarn=((PdfBoolean)value).IsTrue();HasNonEFontNoWarn=true;}
value=dict.GetValue("TrustedMode");
if(PdfObject.IsType(value,2)){TrustedMode=((PdfBoolean)value).IsTrue();HasTrustedMode=true;}
// Only array entries that pass the PdfName type check are added; other entries are skipped, not
// turned into strings.
value=dict.GetValue("OS");
if(PdfObject.IsType(value,1)){
PdfArray osArray=(PdfArray)value;
for(int i=0;i<osArray.GetCount();i++){
value=osArray.Get(i);
if(PdfObject.IsType(value,9)){
OperatingSystems.Add(((PdfName)value).GetName());}}}}}
/// <summary>
/// Adds one text field, written under "REx". An empty string means absent for both writing and
/// IsEmpty.
/// </summary>
internal class ExtendedReference:SignatureReference{
public string ExtensionData="";
public override PdfDictionary ToDictionary(AcroFormSigner signer){
PdfDictionary dict=base.ToDictionary(signer);
if(ExtensionData.Length>0){
ByteBuffer buffer=new ByteBuffer();
PdfHelper.WriteTextString(ExtensionData,buffer);
dict.SetBuffer("REx",buffer,false);}
return dict;}
/// <summary>
/// The base call resets and reads the shared keys first; a missing "REx" leaves an empty buffer,
/// which reads back as the empty ExtensionData.
/// </summary>
public override void FromDictionary(PdfDictionary dict){
base.FromDictionary(dict);
ByteBuffer buffer=new ByteBuffer();
dict.GetBytesInto("REx",false,buffer);
ExtensionData=PdfHelper.ReadTextString(buffer.GetBytes());}
public override void Reset(){
base.Reset();ExtensionData="";}
public override bool IsEmpty(){
return base.IsEmpty()&&ExtensionData.Length==0;}}
/// <summary>
/// Adds a "Preview" boolean with the same value-plus-presence-flag pattern as the base booleans.
/// </summary>
internal class PreviewReference:SignatureReference{
public bool IsPreview;
public bool HasPreview;
public override void Reset(){
base.Reset();IsPreview=false;HasPreview=false;}
public override bool IsEmpty(){
return base.IsEmpty()&&!HasPreview;}
public override PdfDictionary ToDictionary(AcroFormSigner signer){
PdfDictionary dict=base.ToDictionary(signer);
if(HasPreview){
dict.SetBoolean("Preview",IsPreview,false);}
return dict;}
public override void FromDictionary(PdfDictionary dict){
base.FromDictionary(dict);
PdfObject value;
value=dict.GetValue("Preview");
if(PdfObject.IsType(value,2)){
IsPreview=((PdfBoolean)value).IsTrue();HasPreview=true;}}}
/// <summary>
/// Holds one reference per role and writes each only when it is not empty, so an all-default set
/// produces a dictionary with no entries.
/// </summary>
internal class SignatureReferenceSet:CloneableBase {
public ExtendedReference AppRef=new ExtendedReference();
public SignatureReference FilterRef=new SignatureReference();
public SignatureReference PubSecRef=new SignatureReference();
public PreviewReference SigQRef=new PreviewReference();
public void ResetAll(){
AppRef.Reset();
FilterRef.Reset();
PubSecRef.Reset();
SigQRef.Reset();}
/// <summary>
/// Child dictionaries are added in the order Filter, PubSec, App, SigQ, regardless of field
/// declaration order.
/// </summary>
public PdfDictionary ToDictionary(AcroFormSigner signer){
PdfDictionary dict=PdfDictionary.Create(signer.Document);
if(!FilterRef.IsEmpty()){
dict.AddEntry("Filter",FilterRef.ToDictionary(signer));}
if(!PubSecRef.IsEmpty()){
dict.AddEntry("PubSec",PubSecRef.ToDictionary(signer));}
if(!AppRef.IsEmpty()){
dict.AddEntry("App",AppRef.ToDictionary(signer));}
if(!SigQRef.IsEmpty()){
dict.AddEntry("SigQ",SigQRef.ToDictionary(signer));}
dict.SetAutoRebuild(true);
return dict;}
public bool IsEmpty(){
return AppRef.IsEmpty()&&FilterRef.IsEmpty()&&PubSecRef.IsEmpty()&&SigQRef.IsEmpty();}
/// <summary>
/// All four references are reset before reading, so a role whose key is missing or fails the
/// dictionary type check ends up empty rather than stale.
/// </summary>
public void FromDictionary(PdfDictionary dict){
AppRef.Reset();FilterRef.Reset();PubSecRef.Reset();SigQRef.Reset();
PdfObject value;
value=dict.GetValue("App");
if(PdfObject.IsType(value,4)){
AppRef.FromDictionary((PdfDictionary)value);}
value=dict.GetValue("Filter");
if(PdfObject.IsType(value,4)){
FilterRef.FromDictionary((PdfDictionary)value);}
value=dict.GetValue("PubSec");
if(PdfObject.IsType(value,4)){
PubSecRef.FromDictionary((PdfDictionary)value);}
value=dict.GetValue("SigQ");
if(PdfObject.IsType(value,4)){
SigQRef.FromDictionary((PdfDictionary)value);}}
/// <summary>
/// Appends to OperatingSystems instead of replacing it, so calling this twice with "Win" stores two
/// entries. The other fields are overwritten, and nothing is reset first.
/// </summary>
public void SetApp(string name,int revision,string extensionData,string operatingSystem){
AppRef.Name=name;
AppRef.Revision=revision;
AppRef.ExtensionData=extensionData;
AppRef.OperatingSystems.Add(operatingSystem);}
/// <summary>
/// Only Name, ModifiedDate and Revision are assigned; other FilterRef fields keep whatever they
/// already hold.
/// </summary>
public void SetFilter(string name,DateTimeValue date,int revision){
FilterRef.Name=name;FilterRef.ModifiedDate=date;FilterRef.Revision=revision;}
public void SetPubSec(DateTimeValue date,int revision){
PubSecRef.ModifiedDate=date;PubSecRef.Revision=revision;}
public void SetSigQ(int revision,bool preview){
// Revision and IsPreview are assigned here, and HasPreview is set so the Preview key is written.
SigQRef.Revision=revision;SigQRef.IsPreview=preview;SigQRef.HasPreview=true;}}
/// <summary>
/// A plain holder of lists and a flag; no method here reads or writes it.
/// </summary>
internal class SignatureSettings {
public bool LockFlag;
public System.Collections.Generic.IList<string> Filters
=new System.Collections.Generic.List<string>();
public System.Collections.Generic.IList<string> PubSecNames
=new System.Collections.Generic.List<string>();
public System.Collections.Generic.IList<string> AppNames
=new System.Collections.Generic.List<string>();
public System.Collections.Generic.IList<string> SigQNames
=new System.Collections.Generic.List<string>();
public System.Collections.Generic.IList<string> References
=new System.Collections.Generic.List<string>();
public System.Collections.Generic.IList<string> Extras
=new System.Collections.Generic.List<string>();
public string Description="";}
/// <summary>
/// Mirrors a SigRef dictionary: TransformKind picks which TransformParams are written, and
/// DigestCode chooses the digest method (24 for MD5, 23 for SHA1, -1 when FromDictionary sees
/// another name).
/// </summary>
internal class SignatureDictionaryReference:CloneableBase {
public SignatureSettings Settings=new SignatureSettings();
public int Flags;
/// <summary>
/// 24 is the MD5 code in both ToDictionary and FromDictionary, so a new instance writes MD5.
/// PermissionLevel 2 matches the default FromDictionary uses for a missing "P".
/// </summary>
public int DigestCode=24;public ByteBuffer DigestValueBuffer=new ByteBuffer();
public int PermissionLevel=2;public string VersionString="";
public TransformMethod TransformKind;
public FieldMatchMode FieldAction=FieldMatchMode.fmaUnknown;
public System.Collections.Generic.IList<string> FieldNames
=new System.Collections.Generic.List<string>();
public bool IsSourceSet;
public PdfObject DataRef;
public int DigestOffset1;public int DigestOffset2;
/// <summary>
/// The "Data" reference points at DataRef's enclosing indirect object. When DataRef is null or has
/// no such parent, the document catalog's indirect object is used instead, and when neither exists
/// no Data key is written.
/// </summary>
public PdfDictionary ToDictionary(AcroFormSigner signer){
PdfDictionary catalog=signer.GetCatalog();
PdfIndirectObject catalogRef=null,dataRef=null;
if(catalog!=null&&PdfObject.IsType(catalog.Parent,8)){
catalogRef=(PdfIndirectObject)catalog.Parent;}
if(DataRef!=null&&PdfObject.IsType(DataRef.Parent,8)){
dataRef=(PdfIndirectObject)DataRef.Parent;}
if(dataRef==null){dataRef=catalogRef;}
PdfDictionary dict=PdfDictionary.Create(signer.Document);
dict.SetName("Type","SigRef",false);
// DocMDP params are added directly under TransformParams. FieldMDP params go through
// AddElementReference, and UR, UR3 and Identity get only the method name with no params.
if(TransformKind==TransformMethod.tmDocMDP){
dict.SetName("TransformMethod","DocMDP",false);
PdfDictionary docParams=PdfDictionary.Create(signer.Document);
docParams.SetName("Type","TransformParams",false);
docParams.SetInteger("P",PermissionLevel,false);
// An empty VersionString writes "1.2", the same default FromDictionary applies when "V" is
// missing.
if(VersionString.Length>0){docParams.SetName("V",VersionString,false);}
else {docParams.SetName("V","1.2",false);}
docParams.SetAutoRebuild(true);
dict.AddEntry("TransformParams",docParams);}
else if(TransformKind==TransformMethod.tmFieldMDP){
dict.SetName("TransformMethod","FieldMDP",false);
PdfDictionary fieldParams=PdfDictionary.Create(signer.Document);
fieldParams.SetName("Type","TransformParams",false);
if(VersionString.Length>0){fieldParams.SetName("V",VersionString,false);}
else {fieldParams.SetName("V","1.2",false);}
WriteAction(fieldParams,FieldAction);
WriteFields(signer,fieldParams,FieldNames);
fieldParams.SetAutoRebuild(true);
PdfHelper.AddElementReference(dict,signer,fieldParams,"TransformParams");}
else if(TransformKind==TransformMethod.tmUR){
dict.SetName("TransformMethod","UR",false);}
else if(TransformKind==TransformMethod.tmUR3){
dict.SetName("TransformMethod","UR3",false);}
else if(TransformKind==TransformMethod.tmIdentity){
dict.SetName("TransformMethod","Identity",false);}
// DigestLocation is written as two zero integers, and DigestValue as a run of spaces. The
// placeholder is longer for SHA1 than for MD5, and any DigestCode other than 24 takes the SHA1
// branch.
PdfArray location=PdfArray.Create(signer.Document);
PdfHelper.WriteIntegerObject(location,0);PdfHelper.WriteIntegerObject(location,0);
TextBuilder padding=new TextBuilder();
padding.AppendChars(20,32);
location.SetPrefix(padding.ToBytes());
location.SetFormatted(true);dict.AddEntry("DigestLocation",location);
PdfString digestValue=PdfString.Create(signer.Document);
digestValue.SetFormat(1);
string digestMethod;
if(DigestCode==24){
digestValue.SetText("                                ");
digestMethod="MD5";}
else {
digestValue.SetText("                                        ");
digestMethod="SHA1";}
dict.AddEntry("DigestValue",digestValue);
dict.SetName("DigestMethod",digestMethod,false);
if(dataRef!=null){
PdfHelper.AddReferenceEntry(dict,signer,dataRef.ObjectNumber,dataRef.Generation,"Data");}
dict.SetAutoRebuild(true);
return dict;}
/// <summary>
/// Only the fields named in the dictionary are assigned. FieldNames is appended to, not cleared,
/// and PermissionLevel and VersionString keep their values unless a DocMDP params dictionary is
/// present.
/// </summary>
public void FromDictionary(PdfDictionary dict){
string method=dict.GetStringValue("TransformMethod","",true);
if(method.Equals("DocMDP")){
TransformKind=TransformMethod.tmDocMDP;}
else if(method.Equals("FieldMDP")){
TransformKind=TransformMethod.tmFieldMDP;}
else if(method.Equals("UR")){
TransformKind=TransformMethod.tmUR;}
else if(method.Equals("UR3")){
TransformKind=TransformMethod.tmUR3;}
else if(method.Equals("Identity")){
TransformKind=TransformMethod.tmIdentity;}
else {
TransformKind=TransformMethod.tmUnknown;}
// A missing DigestMethod defaults to MD5, so DigestCode becomes 24. An unrecognised name such as
// "SHA256" gives -1.
string digestMethod=dict.GetStringValue("DigestMethod","MD5",false);
if(digestMethod.Equals("MD5")){DigestCode=24;}
else if(digestMethod.Equals("SHA1")){DigestCode=23;}
else {DigestCode=-1;}
dict.GetBytesInto("DigestValue",false,DigestValueBuffer);
DataRef=dict.ResolveValue("Data",true);
PdfObject value=null;
// Offsets are read only for DocMDP and FieldMDP. The array must hold exactly two entries, and each
// entry that fails the PdfReal type check leaves its offset unchanged.
if(TransformKind==TransformMethod.tmDocMDP||TransformKind==TransformMethod.tmFieldMDP){
value=dict.ResolveValue("DigestLocation",true);
if(PdfObject.IsType(value,1)){
PdfArray location=(PdfArray)value;
if(location.GetCount()==2){
value=location.Get(0);
if(PdfObject.IsType(value,11)){
DigestOffset1=((PdfReal)value).GetInt();}
value=location.Get(1);
if(PdfObject.IsType(value,11)){
DigestOffset2=((PdfReal)value).GetInt();}}}}
PdfDictionary transformParams=null;
value=dict.ResolveValue("TransformParams",true);
if(PdfObject.IsType(value,4)){
transformParams=(PdfDictionary)value;}
if(transformParams!=null){
if(TransformKind==TransformMethod.tmDocMDP){
PermissionLevel=transformParams.GetInteger("P",2,false);
VersionString=transformParams.GetStringValue("V","1.2",false);}
else if(TransformKind==TransformMethod.tmFieldMDP){
// The Action name maps to FieldAction; anything other than All, Include or Exclude, including a
// missing key, gives fmaUnknown.
string action=transformParams.GetStringValue("Action","",true);
if(action.Equals("All")){
FieldAction=FieldMatchMode.fmaAll;}
else if(action.Equals("Include")){
FieldAction=FieldMatchMode.fmaInclude;}
else if(action.Equals("Exclude")){
FieldAction=FieldMatchMode.fmaExclude;}
else {
FieldAction=FieldMatchMode.fmaUnknown;}
ByteBuffer buffer=new ByteBuffer();
// Only entries that pass the PdfString type check are written into the shared buffer and added as
// names; other entry types are skipped.
value=transformParams.ResolveValue("Fields",true);
if(PdfObject.IsType(value,1)){
PdfArray fields=(PdfArray)value;
for(int i=0;i<fields.GetCount();i++){
value=fields.Get(i);
if(PdfObject.IsType(value,14)){
((PdfString)value).WriteString(buffer);
FieldNames.Add(buffer.GetString());}}}}}}
/// <summary>
/// fmaUnknown writes no Action key at all.
/// </summary>
private static void WriteAction(PdfDictionary dict,FieldMatchMode action){
if(action==FieldMatchMode.fmaInclude){
dict.SetName("Action","Include",true);}
else if(action==FieldMatchMode.fmaExclude){
dict.SetName("Action","Exclude",true);}
else if(action==FieldMatchMode.fmaAll){
dict.SetName("Action","All",true);}}
/// <summary>
/// With no names the Fields key is left out entirely rather than written as an empty array.
/// </summary>
private static void WriteFields(AcroFormSigner signer,PdfDictionary dict,
System.Collections.Generic.IList<string> names
){
if(names.Count==0){return;}
PdfArray fields=PdfArray.Create(signer.Document);
ByteBuffer buffer=new ByteBuffer();
for(int i=0;i<names.Count;i++){
PdfHelper.WriteTextString(names[i],buffer);
fields.AddRaw(buffer.GetBytes(),0);}
fields.SetFormatted(true);
dict.AddEntry("Fields",fields);}}
/// <summary>
/// Describes one image XObject. SetImageType fixes sensible colour space and bit-depth defaults,
/// and Write validates the type combination, writes an optional mask image first, then the image
/// stream itself.
/// </summary>
internal class ImageXObject:CloneableBase {
private PdfImageType imageType;public int Width;public int Height;
private StreamAdapter maskStream,softMaskStream;
public ImageXObject MaskImage;public int BitsPerComponent;
private ColorSpaceType colorSpace;
public bool Interpolate;
public int ObjectNumber,Generation;
public string Comment="";
public ByteBuffer ImageData=new ByteBuffer();
/// <summary>
/// Stores colour-key ranges flat as min,max pairs, so range i occupies positions 2i and 2i+1.
/// </summary>
private System.Collections.Generic.IList<int> maskRanges
=new System.Collections.Generic.List<int>();
/// <summary>
/// Restores the state of a new instance: JPEG2000 type, no colour space, zero bits per component.
/// </summary>
public void Reset(){
ObjectNumber=0;
Generation=0;
imageType=PdfImageType.pitJPEG2000;
colorSpace=ColorSpaceType.pcstNone;
BitsPerComponent=0;
Comment="";
Interpolate=false;
maskRanges.Clear();
// CopyTo gives each copy its own MaskImage, so this reset clears only this image's mask.
if(MaskImage!=null){
MaskImage.Reset();}
ImageData.Clear();
Width=0;Height=0;
maskStream=null;
softMaskStream=null;}
public void CopyTo(ImageXObject target){
// The target's old mask is detached first, so Reset does not clear a mask it shares.
target.MaskImage=null;
target.Reset();
target.imageType=imageType;
target.colorSpace=colorSpace;
target.BitsPerComponent=BitsPerComponent;
target.Comment=Comment;
target.Interpolate=Interpolate;
StringHelper.CopyList(target.maskRanges,maskRanges);
// The mask image is duplicated; the streams are assigned by reference.
if(MaskImage!=null){target.MaskImage=new ImageXObject();MaskImage.CopyTo(target.MaskImage);}
else {target.MaskImage=null;}
target.ImageData.SetBytes(ImageData.GetBytes());
target.Width=Width;
target.Height=Height;
target.maskStream=maskStream;
target.softMaskStream=softMaskStream;}
/// <summary>
/// Only JPEG2000, JPEG, Custom, Mask and MaskInverted are accepted. Any mask, whether a MaskImage
/// with data or colour-key ranges, requires a JPEG2000, JPEG or Custom base image, and a MaskImage
/// with data must itself be Mask or MaskInverted; otherwise error 810 is thrown.
/// </summary>
public PdfIndirectObject Write(AcroFormSigner signer){
if(imageType!=PdfImageType.pitJPEG2000
&&imageType!=PdfImageType.pitJPEG
&&imageType!=PdfImageType.pitCustom
&&imageType!=PdfImageType.pitMask
&&imageType!=PdfImageType.pitMaskInverted
){
throw new EngineException(810,"Unsupported image type.");}
if((MaskImage!=null&&MaskImage.HasMask())||(maskRanges!=null&&maskRanges.Count>0)){
if((imageType!=PdfImageType.pitJPEG2000&&imageType!=PdfImageType.pitJPEG&&imageType!=PdfImageType.pitCustom)
||(MaskImage!=null&&MaskImage.HasMask()
&&MaskImage.imageType!=PdfImageType.pitMask
&&MaskImage.imageType!=PdfImageType.pitMaskInverted)){
throw new EngineException(810,
"Unsupported mask image type.");}}
PdfStream stream=PdfStream.Create(signer.Document);
PdfHelper.InitStreamFromReference(signer.Document,stream);
PdfDictionary dict=stream.GetDictionary();
dict.SetName("Type","XObject",false);
dict.SetName("Subtype","Image",false);
dict.SetInteger("Width",Width,false);
dict.SetInteger("Height",Height,false);
// JPEG and JPEG2000 data gets a decode filter name and is stored as given. Custom and mask images
// get no filter name here and are Flate-compressed further down.
if(imageType==PdfImageType.pitJPEG2000){
dict.SetName("Filter","JPXDecode",false);}
else if(imageType==PdfImageType.pitJPEG){
dict.SetName("Filter","DCTDecode",false);
if(BitsPerComponent<=0){dict.SetInteger("BitsPerComponent",8,false);}}
if(colorSpace!=ColorSpaceType.pcstNone){
string colorSpaceName;
if(colorSpace==ColorSpaceType.pcstRGB){colorSpaceName="DeviceRGB";}
else if(colorSpace==ColorSpaceType.pcstCMYK){colorSpaceName="DeviceCMYK";}
else if(colorSpace==ColorSpaceType.pcstGray){colorSpaceName="DeviceGray";}
else {
throw new EngineException(811,"Unsupported color space type.");}
dict.SetName("ColorSpace",colorSpaceName,false);}
if(BitsPerComponent>0){dict.SetInteger("BitsPerComponent",BitsPerComponent,false);}
if(Interpolate){dict.SetBoolean("Interpolate",true,false);}
// A mask image is marked ImageMask with Decode [0 1] for Mask and the reversed [1 0] for
// MaskInverted.
if(imageType==PdfImageType.pitMask||imageType==PdfImageType.pitMaskInverted){
dict.SetBoolean("ImageMask",true,false);
PdfArray decode=PdfArray.Create(signer.Document);
if(imageType==PdfImageType.pitMask){
PdfHelper.WriteIntegerObject(decode,0);PdfHelper.WriteIntegerObject(decode,1);}
else {
PdfHelper.WriteIntegerObject(decode,1);PdfHelper.WriteIntegerObject(decode,0);}
decode.SetFormatted(true);
dict.AddEntry("Decode",decode);}
// A MaskImage with data takes precedence: it is written first as its own object and referenced by
// number, and colour-key ranges are used only when there is no such mask.
if(MaskImage!=null&&MaskImage.HasMask()){
PdfIndirectObject maskRef=MaskImage.Write(signer);
PdfHelper.AddReferenceEntry(dict,signer,maskRef.ObjectNumber,maskRef.Generation,"Mask");}
else if(maskRanges.Count>0){
PdfArray ranges=PdfArray.Create(signer.Document);
for(int i=0;i<maskRanges.Count;i++){
PdfHelper.WriteIntegerObject(ranges,maskRanges[i]);}
ranges.SetFormatted(true);
dict.AddEntry("Mask",ranges);}
// When a mask stream is set, its full contents replace ImageData before writing, so ImageData
// holds the stream bytes after this call.
if(maskStream!=null){
ImageData.SetBytes(PdfHelper.ReadAllBytes(maskStream));}
stream.SetData(ImageData.GetBytes());
if(imageType==PdfImageType.pitCustom
||imageType==PdfImageType.pitMask
||imageType==PdfImageType.pitMaskInverted){
PdfHelper.ApplyFlateFilter(stream,false);}
dict.SetAutoRebuild(true);
// The stored object and generation numbers are passed in, and the ones returned are kept for the
// next write.
PdfIndirectObject result=signer.AddObject(stream,ObjectNumber,Generation);
ObjectNumber=result.ObjectNumber;
Generation=result.Generation;
return result;}
/// <summary>
/// Returns the new range's index: with two ranges already stored (4 entries), it returns 2 and
/// appends at positions 4 and 5.
/// </summary>
public int AddMaskRange(int min,int max){
int index=maskRanges.Count>>1;
maskRanges.Add(min);
maskRanges.Add(max);
return index;}
/// <summary>
/// Both entries of the pair are removed at the same position, because the first RemoveAt shifts max
/// into that slot. Index 1 with 4 entries removes positions 2 and 3; an index of 2 or more there
/// throws error 815.
/// </summary>
public void RemoveMaskRange(int index){
if(index>=0&&(index<<1)<maskRanges.Count){
index=index<<1;
maskRanges.RemoveAt(index);
maskRanges.RemoveAt(index);}
else {
throw new EngineException(815,"Index out of bounds.");}}
/// <summary>
/// Both getters below do no range check of their own, so a bad index raises the list's out-of-range
/// exception.
/// </summary>
public int GetMaskRangeCount(){
return maskRanges.Count>>1;}
public int GetMaskRangeMin(int index){
return maskRanges[index<<1];}
public int GetMaskRangeMax(int index){
return maskRanges[(index<<1)+1];}
/// <summary>
/// Overwrites colour space and bit depth: JPEG and Custom get RGB, others none; JPEG2000 gets 0
/// bits, masks 1, others 8. A SetColorSpace call therefore has to come after this one to survive.
/// </summary>
public void SetImageType(PdfImageType type){
imageType=type;
if(imageType==PdfImageType.pitJPEG||imageType==PdfImageType.pitCustom){
colorSpace=ColorSpaceType.pcstRGB;}
else {
colorSpace=ColorSpaceType.pcstNone;}
if(imageType==PdfImageType.pitJPEG2000){
BitsPerComponent=0;}
else if(imageType==PdfImageType.pitMask
||imageType==PdfImageType.pitMaskInverted){
BitsPerComponent=1;}
else {BitsPerComponent=8;}}
public PdfImageType GetImageType(){return imageType;}
/// <summary>
/// Matching ignores case and accepts both short and Device-prefixed names; any other string, null
/// included, throws error 815.
/// </summary>
public void SetColorSpace(string name){
if(StringHelper.EqualsIgnoreCase(name,"none")){
colorSpace=ColorSpaceType.pcstNone;}
else if(StringHelper.EqualsIgnoreCase(name,"RGB")||StringHelper.EqualsIgnoreCase(name,"DeviceRGB")){
colorSpace=ColorSpaceType.pcstRGB;}
else if(StringHelper.EqualsIgnoreCase(name,"Gray")||StringHelper.EqualsIgnoreCase(name,"DeviceGray")){
colorSpace=ColorSpaceType.pcstGray;}
else if(StringHelper.EqualsIgnoreCase(name,"CMYK")||StringHelper.EqualsIgnoreCase(name,"DeviceCMYK")){
colorSpace=ColorSpaceType.pcstCMYK;}
else {
throw new EngineException(815,"Invalid ImageColorSpace.");}}
/// <summary>
/// Returns only the short form, so SetColorSpace("DeviceRGB") reads back as "RGB".
/// </summary>
public string GetColorSpaceName(){
if(colorSpace==ColorSpaceType.pcstRGB){return "RGB";}
else if(colorSpace==ColorSpaceType.pcstGray){return "Gray";}
else if(colorSpace==ColorSpaceType.pcstCMYK){return "CMYK";}
return "none";}
public StreamAdapter GetMaskStream(){return maskStream;}
public void SetMaskStream(StreamAdapter stream){maskStream=stream;}
public StreamAdapter GetSoftMaskStream(){return softMaskStream;}
public void SetSoftMaskStream(StreamAdapter stream){softMaskStream=stream;}
/// <summary>
/// Counts as a mask only when it has image bytes or a mask stream; an ImageXObject with neither is
/// skipped by Write.
/// </summary>
public bool HasMask(){return ImageData.GetLength()>0||maskStream!=null;}}
/// <summary>
/// WriteObject builds through the overridable BuildDictionary and records the assigned numbers; the
/// base BuildDictionary returns null, so subclasses supply the content.
/// </summary>
internal abstract class ObjectWriterBase:CloneableBase {
public int ObjectNumber;public int Generation;
protected internal ObjectWriterBase(){
ObjectNumber=0;Generation=0;}
public PdfIndirectObject WriteObject(AcroFormSigner signer){
PdfDictionary dict=BuildDictionary(signer);
PdfIndirectObject result=signer.AddObject(dict,ObjectNumber,Generation);
ObjectNumber=result.ObjectNumber;
Generation=result.Generation;
return result;}
protected internal virtual PdfDictionary BuildDictionary(AcroFormSigner signer){
return null;}}
internal class EncodingDictionary:ObjectWriterBase {
/// <summary>
/// One slot per character code 0 to 255; a null or empty name means the code is unchanged from the
/// base encoding.
/// </summary>
private string[]glyphNames;
private string baseEncoding="";
internal EncodingDictionary(){
glyphNames=new string[256];}
public void SetBaseEncoding(string name){baseEncoding=name;}
/// <summary>
/// Empty only when there is no base encoding and every one of the 256 glyph slots is null or empty.
/// </summary>
public bool IsEmpty(){
if(baseEncoding.Length>0){return false;}
for(int i=0;i<glyphNames.Length;i++){
string glyph=glyphNames[i];
if(glyph!=null&&glyph.Length>0){return false;}}
return true;}
protected internal override PdfDictionary BuildDictionary(AcroFormSigner signer){
PdfArray differences=null;bool flag;
PdfDictionary dict=PdfDictionary.Create(signer.Document);
dict.SetAutoRebuild(true);
dict.SetName("Type","Encoding",false);
if(baseEncoding.Length>0){dict.SetName("BaseEncoding",baseEncoding,false);}
flag=false;
int count=glyphNames.Length;
for(int i=0;i<count;i++){
string glyph=glyphNames[i];
if(glyph!=null&&glyph.Length>0){
flag=true;
break;}}
// Differences are written as runs: each run of consecutive set codes starts with its first code
// and then lists names. Names at 65, 66 and 68 give [65 A B 68 D], since the gap at 67 closes the
// run.
if(flag){
differences=PdfArray.Create(signer.Document);
differences.SetFormatted(true);
dict.AddEntry("Differences",differences);
flag=false;
for(int code=0;code<count;code++){
string glyph=glyphNames[code];
if(glyph!=null&&glyph.Length>0){
if(!flag){
PdfHelper.WriteIntegerObject(differences,code);
flag=true;}
PdfHelper.WriteStringObject(differences,glyph);}else{flag=false;}}}
return dict;}
public string GetGlyphName(int code){return glyphNames[code];}
public void SetGlyphName(int code,string name){glyphNames[code]=name;}}
internal class FontDescriptor:ObjectWriterBase {
public string FontName="";
public string FontFamily="";
public string FontStretch="";
public int FontWeight;
public int Flags;
public int BBoxLeft;
public int BBoxRight;
public int BBoxBottom;
public int BBoxTop;
public double ItalicAngle;
public int Ascent;
public int Descent;
public int Leading;
public int CapHeight;
public int XHeight;
public int StemV;
public int StemH;
public int AvgWidth;
public int MaxWidth;
public int MissingWidth;
public ByteBuffer FontFileData=new ByteBuffer();
public ByteBuffer FontFile2Data=new ByteBuffer();
public ByteBuffer FontFile3Data=new ByteBuffer();
public string CharSet="";
public bool IsNameEmpty(){
return FontName.Length==0;}
/// <summary>
/// FontName, Flags and ItalicAngle are always written. Most metrics are written only when positive,
/// while Ascent and Descent are written when non-zero, so a negative Descent is kept.
/// </summary>
protected internal override PdfDictionary BuildDictionary(AcroFormSigner signer){
ByteBuffer buffer=new ByteBuffer();
PdfDictionary dict=PdfDictionary.Create(signer.Document);
dict.SetAutoRebuild(true);
dict.SetName("Type","FontDescriptor",false);
dict.SetName("FontName",FontName,false);
if(FontFamily.Length>0){
PdfHelper.WriteTextString(FontFamily,buffer);
dict.SetBuffer("FontFamily",buffer,false);}
if(FontStretch.Length>0){
dict.SetName("FontStretch",FontStretch,false);}
if(FontWeight>0){
dict.SetInteger("FontWeight",FontWeight,false);}
dict.SetInteger("Flags",Flags,false);
// The box is omitted only when all four edges are zero, the default.
if(BBoxLeft!=0 || BBoxBottom!=0 || BBoxRight!=0 || BBoxTop!=0){
dict.SetRectangleInt("FontBBox",BBoxLeft,BBoxBottom,BBoxRight,BBoxTop,false);}
dict.SetReal("ItalicAngle",ItalicAngle,false);
if(Ascent!=0){
dict.SetInteger("Ascent",Ascent,false);}
if(Descent!=0){
dict.SetInteger("Descent",Descent,false);}
if(Leading>0){
dict.SetInteger("Leading",Leading,false);}
if(CapHeight>0){
dict.SetInteger("CapHeight",CapHeight,false);}
if(XHeight>0){
dict.SetInteger("XHeight",XHeight,false);}
if(StemV>0){
dict.SetInteger("StemV",StemV,false);}
if(StemH>0){
dict.SetInteger("StemH",StemH,false);}
if(AvgWidth>0){
dict.SetInteger("AvgWidth",AvgWidth,false);}
if(MaxWidth>0){
dict.SetInteger("MaxWidth",MaxWidth,false);}
if(MissingWidth>0){
dict.SetInteger("MissingWidth",MissingWidth,false);}
if(FontFileData.GetLength()>0){
PdfHelper.AddFlateStreamEntry(dict,signer,FontFileData.GetBytes(),"FontFile");}
// Length1 records the byte count before Flate compression, because ApplyFlateFilter runs only
// after it is set.
if(FontFile2Data.GetLength()>0){
PdfStream stream=PdfStream.Create(signer.Document);
PdfHelper.InitStreamFromReference(signer.Document,stream);
stream.SetData(FontFile2Data.GetBytes());
stream.GetDictionary().SetInteger("Length1",FontFile2Data.GetLength(),false);
PdfHelper.ApplyFlateFilter(stream,false);
PdfHelper.AddElementReference(dict,signer,stream,"FontFile2");}
if(FontFile3Data.GetLength()>0){
PdfHelper.AddFlateStreamEntry(dict,signer,FontFile3Data.GetBytes(),"FontFile3");}
if(CharSet.Length>0){
PdfHelper.WriteTextString(CharSet,buffer);
dict.SetBuffer("CharSet",buffer,false);}
return dict;}}
internal class CidSystemInfo:ObjectWriterBase {
public string Registry="";
public string Ordering="";
public int Supplement;
public bool IsRegistryEmpty(){
return Registry.Length==0;}
/// <summary>
/// All three keys are written even when Registry or Ordering is empty; IsRegistryEmpty lets callers
/// check that beforehand.
/// </summary>
protected internal override PdfDictionary BuildDictionary(AcroFormSigner signer){
ByteBuffer buffer=new ByteBuffer();
PdfDictionary dict=PdfDictionary.Create(signer.Document);
dict.SetAutoRebuild(true);
PdfHelper.WriteTextString(Registry,buffer);
dict.SetBuffer("Registry",buffer,false);
PdfHelper.WriteTextString(Ordering,buffer);
dict.SetBuffer("Ordering",buffer,false);
dict.SetInteger("Supplement",Supplement,false);
return dict;}}
/// <summary>
/// Adds Lang and a Flate-compressed CIDSet stream on top of the base descriptor; an empty
/// CidSetData writes no CIDSet.
/// </summary>
internal class CidFontDescriptor:FontDescriptor {
public string Language="";
public byte[] CidSetData=PdfConstants.EmptyBytes;
protected internal override PdfDictionary BuildDictionary(AcroFormSigner signer){
PdfDictionary dict=base.BuildDictionary(signer);
if(Language.Length>0){dict.SetName("Lang",Language,false);}
if(CidSetData.Length!=0){
PdfHelper.AddFlateStreamEntry(dict,signer,CidSetData,"CIDSet");}
return dict;}}
/// <summary>
/// The kind passed to the constructor is fixed for the object's lifetime and readable only through
/// GetKind.
/// </summary>
internal class FontDictionary:CloneableBase {
public const int Type1Kind=1;
public const int TrueTypeKind=2;
public const int Type0Kind=3;
private int kind;
public string Subtype="";
public string BaseFontName="";
public int ObjectNumber;public int Generation;
public string Alias="";
public string ToUnicodeCMap="";
public FontDictionary(int kind){this.kind=kind;}
public int GetKind(){return kind;}
/// <summary>
/// True when Subtype or BaseFontName is empty. BuildDictionary writes both keys anyway, so callers
/// check this first.
/// </summary>
public bool IsIncomplete(){
return Subtype.Length==0||BaseFontName.Length==0;}
public PdfIndirectObject WriteObject(AcroFormSigner signer){
PdfDictionary dict=BuildDictionary(signer);
PdfIndirectObject result=signer.AddObject(dict,ObjectNumber,Generation);
ObjectNumber=result.ObjectNumber;
Generation=result.Generation;
return result;}
public virtual PdfDictionary BuildDictionary(AcroFormSigner signer){
PdfDictionary dict=PdfDictionary.Create(signer.Document);
dict.SetName("Type","Font",false);
dict.SetName("Subtype",Subtype,false);
dict.SetName("BaseFont",BaseFontName,false);
// The CMap text is turned into bytes and stored as a compressed stream under ToUnicode; an empty
// string writes no entry.
if(ToUnicodeCMap.Length>0){
PdfHelper.AddFlateStreamEntry(dict,signer,StringHelper.GetBytes(ToUnicodeCMap),"ToUnicode");}
dict.SetAutoRebuild(true);
return dict;}}
}

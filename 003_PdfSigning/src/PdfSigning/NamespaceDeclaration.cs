/*
 * Stores one namespace declaration as a URI and prefix pair with an implicit flag, compares it
 * with plain URI strings, and writes it out as an xmlns attribute.
 */
using System;
namespace PdfSigning{
using App.Core;
internal class NamespaceDeclaration : DocumentBase{
private String namespaceUri,prefix;
private bool isImplicit;
public NamespaceDeclaration():this("",""){
}
public NamespaceDeclaration(String a,String b){
namespaceUri=a;
prefix=b;
}
public String GetNamespaceUri(){
return namespaceUri;
}
public String GetPrefix( ){
return prefix;
}
public bool IsImplicit(){
return isImplicit;
}
public void SetNamespaceUri(String a){ namespaceUri=a;}
public void SetPrefix(String a){prefix=a;}
public void SetImplicit( bool a){ isImplicit=a;}
/// <summary>
/// Only string arguments are handled here, by comparison with the stored URI; any other object uses
/// base equality.
/// </summary>
public override bool Equals(Object a){
if(a is String){
String b=(String)a;
if(b.IndexOf( ":", StringComparison.Ordinal)>0){
return (prefix+":"+b).Equals(prefix+":"+namespaceUri);
}
return b.Equals(namespaceUri);
}
return base.Equals( a);
}
public override int GetHashCode(){
return base.GetHashCode();
}
/// <summary>
/// A prefix of "xmlns" gives the default form xmlns="u"; prefix "ds" with URI "u" gives
/// xmlns:ds="u".
/// </summary>
public override String ToString(){
TextBuilder b=new TextBuilder();
b.Append("xmlns");
if(!prefix.Equals( "xmlns"))b.Append(":"+prefix);
b.Append("=\""+namespaceUri+"\"");
return b.GetText();
}
public override Object Clone(){
return MemberwiseClone();
}
public bool MatchesNamespaceUri(String a){
return StringUtil._H5A(namespaceUri,a);
}
}
}

/*
 * Reads a parsed PDF into the signer's collections: a flat page list with media box, crop box and
 * rotation, requirement handlers with their scripts, embedded file attachments, existing
 * signatures, and unsigned signature fields. ReadPages has to fill Pages before ReadSignatures
 * runs, because both ReadSignatures and ValidateSignature find a widget's page by comparing
 * dictionaries against Pages; with an empty list every page index stays -1. ReadSignatures first
 * loads the DSS certificates, OCSP responses and CRLs into ObjectTable. It then runs each UR3 or
 * signed Sig field dictionary through ValidateSignature, records unsigned Sig fields as
 * CertificateDetails, and finally orders the signatures by the end offset of their dictionaries.
 */
using PdfSigning2;

namespace PdfSigning2 {
  internal partial class AcroFormSigner : PdfSigning2.CloneableBase, PdfSigning2.IDigestPipeline
 {
    /// <summary>
    /// Flattens the page tree into document order. Each intermediate node is replaced in place by
    /// its dictionary kids, and leaves stay where they are. For example, root [A(Page), B(Pages:
    /// [C, D])] becomes [A, B] and then [A, C, D]. A second pass builds one AnnotationRef per leaf
    /// and adds it to Pages.
    /// </summary>
    private void ReadPages()
    {
      ClearAttachments();
      PdfSigning2.PdfDictionary catalog=GetCatalog();
      if(catalog==null)
      {
        return;
      }
      // When the catalog has no Pages dictionary, the method returns and Pages is left unchanged.
      PdfSigning2.PdfObject node=catalog.ResolveValue("Pages",true);
      if(!PdfSigning2.PdfObject.IsType(node,4))
      {
        return;
      }
      System.Collections.Generic.List<PdfSigning2.PdfDictionary> pageList=new System.Collections.Generic.List<PdfSigning2.PdfDictionary>();
      pageList.Add((PdfSigning2.PdfDictionary)node);
      System.Collections.Generic.List<PdfSigning2.PdfDictionary> expandedNodes=new System.Collections.Generic.List<PdfSigning2.PdfDictionary>();
      string type;
      int index=0;while(index<pageList.Count)
      {
        PdfSigning2.PdfDictionary current=pageList[index];
        // A node with no Type defaults to "Pages", so an untyped node is expanded as an
        // intermediate node instead of being kept as a leaf.
        type=current.GetStringValue("Type","Pages",false);
        if(type.Equals("Pages"))
        {
          // A node that was already expanded, through a cycle or a shared reference, is dropped
          // instead of expanded again. Without this check a cyclic Kids array would make the loop
          // run forever.
          if(expandedNodes.IndexOf(current)>=0)
          {
            pageList.RemoveAt(index);
            continue;
          }
          expandedNodes.Add(current);
          PdfSigning2.PdfArray kids=current.GetArray("Kids",false);
          // The kids are inserted right after the current node, and the node is then removed. The
          // kids therefore take its place, and because index is not advanced, the first kid is
          // examined next.
          int insertAt=index+1;
          int kidCount=kids!=null?kids.GetCount():0;int kidIndex=0;while(kidIndex<kidCount)
          {
            PdfSigning2.PdfObject kid=kids.GetResolved(kidIndex,true);
            // A kid that does not resolve to a dictionary is skipped, so it never becomes a page.
            if(PdfSigning2.PdfObject.IsType(kid,4))
            {
              pageList.Insert(insertAt,(PdfSigning2.PdfDictionary)kid);
              insertAt++;
            }
            kidIndex++;}
          pageList.RemoveAt(index);
        }
        else
        {
          // Any node whose Type is not "Pages" is kept as a leaf, and the scan moves past it.
          index++;
        }
      }
      PdfSigning2.PdfArray mediaBox=null;
      PdfSigning2.PdfArray cropBox=null;
      int rotation=0;
      int count=pageList.Count;index=0;while(index<count)
      {
        PdfSigning2.PdfDictionary pageDict=pageList[index];
        PdfSigning2.AnnotationRef page=new PdfSigning2.AnnotationRef();
        page.Dictionary=pageDict;
        node=pageDict;
        mediaBox=null;
        cropBox=null;
        rotation=0;
        // UserUnit is read only from the leaf itself, with a default of 1. It is never taken from
        // an ancestor.
        page.UserUnit=pageDict.GetReal("UserUnit",1,false);
        // Walks up the Parent chain to find an inherited MediaBox. The walk stops at the first
        // dictionary that has a MediaBox or whose Type is neither Page nor Pages. CropBox and
        // Rotate are taken from the dictionary where the walk stops, so when MediaBox is inherited
        // they come from that ancestor.
        while(node!=null)
        {
          if(PdfSigning2.PdfObject.IsType(node,4))
          {
            pageDict=(PdfSigning2.PdfDictionary)node;
            // Here a missing Type defaults to "", so an untyped ancestor ends the walk. This
            // differs from the expansion loop above, where a missing Type counts as "Pages".
            type=pageDict.GetStringValue("Type","",false);
            mediaBox=pageDict.GetArray("MediaBox",false);
            cropBox=pageDict.GetArray("CropBox",false);
            rotation=pageDict.GetInteger("Rotate",0,false);
            if(mediaBox!=null||!type.Equals("Page")&&!type.Equals("Pages"))
            {
              break;
            }
            node=((PdfSigning2.PdfDictionary)node).GetValue("Parent");
            continue;
          }
          else if(PdfSigning2.PdfObject.IsType(node,12))
          {
            // A reference, such as the usual indirect Parent entry, is resolved, and the walk
            // tests the result again.
            node=((PdfSigning2.PdfReference)node).GetResolvedValue();
            continue;
          }
          // A Parent that is missing or of any other type ends the walk. The values read last are
          // kept, and if no MediaBox was found, mediaBox stays null.
          break;
        }
        // Brings the rotation into 0..359. For example, -90 % 360 is -90, which becomes 270, and
        // 450 becomes 90.
        rotation%=360;
        if(rotation<0)
        {
          rotation+=360;
        }
        // The media box is used only when it has exactly four entries and all four are real
        // objects. Width and height are absolute values, so [612 792 0 0] gives 612 by 792.
        // Rotation is stored only inside this branch.
        if(mediaBox!=null&&mediaBox.GetCount()==4)
        {
          PdfSigning2.PdfObject left=mediaBox.Get(0);
          PdfSigning2.PdfObject bottom=mediaBox.Get(1);
          PdfSigning2.PdfObject right=mediaBox.Get(2);
          PdfSigning2.PdfObject top=mediaBox.Get(3);
          if(PdfSigning2.PdfObject.IsType(left,11)&&PdfSigning2.PdfObject.IsType(bottom,11)&&PdfSigning2.PdfObject.IsType(right,11)&&PdfSigning2.PdfObject.IsType(top,11))
          {
            page.MediaLeft=((PdfSigning2.PdfReal)left).GetDouble();
            page.MediaBottom=((PdfSigning2.PdfReal)bottom).GetDouble();
            page.MediaRight=((PdfSigning2.PdfReal)right).GetDouble();
            page.MediaTop=((PdfSigning2.PdfReal)top).GetDouble();
            page.Width=PdfSigning2.PdfHelper.AbsDouble(page.MediaRight-page.MediaLeft);
            page.Height=PdfSigning2.PdfHelper.AbsDouble(page.MediaTop-page.MediaBottom);
            page.Rotation=rotation;
          }
        }
        // The crop box needs the same four-real check, but no size is derived from it. A page
        // without a valid crop box keeps the AnnotationRef's default crop values.
        if(cropBox!=null&&cropBox.GetCount()==4)
        {
          PdfSigning2.PdfObject cropLeft=cropBox.Get(0);
          PdfSigning2.PdfObject cropBottom=cropBox.Get(1);
          PdfSigning2.PdfObject cropRight=cropBox.Get(2);
          PdfSigning2.PdfObject cropTop=cropBox.Get(3);
          if(PdfSigning2.PdfObject.IsType(cropLeft,11)&&PdfSigning2.PdfObject.IsType(cropBottom,11)&&PdfSigning2.PdfObject.IsType(cropRight,11)&&PdfSigning2.PdfObject.IsType(cropTop,11))
          {
            page.CropLeft=((PdfSigning2.PdfReal)cropLeft).GetDouble();
            page.CropBottom=((PdfSigning2.PdfReal)cropBottom).GetDouble();
            page.CropRight=((PdfSigning2.PdfReal)cropRight).GetDouble();
            page.CropTop=((PdfSigning2.PdfReal)cropTop).GetDouble();
          }
        }
        // Every leaf is added, even one without usable boxes, so Pages keeps the same indices as
        // the flattened tree.
        Pages.Add(page);
        index++;}
    }
    
    /// <summary>
    /// Builds pendingObjects from the GetRequirements array. Each dictionary with a non-empty S
    /// becomes a PendingObject. Each dictionary in its RH array becomes a ScriptEntry2 that holds
    /// that handler's S and its Script text.
    /// </summary>
    private void ReadScripts()
    {
      ClearPendingObjects();
      PdfSigning2.PdfArray requirements=GetRequirements();
      if(requirements==null)
      {
        return;
      }
      PdfSigning2.PdfObject item=null;
      PdfSigning2.ByteBuffer buffer=new PdfSigning2.ByteBuffer();
      int index=0;while(index<requirements.GetCount())
      {
        item=requirements.GetResolved(index,true);
        if(PdfSigning2.PdfObject.IsType(item,4))
        {
          PdfSigning2.PdfDictionary requirement=(PdfSigning2.PdfDictionary)item;
          string kind=requirement.GetStringValue("S","",false);
          // A requirement with an empty or missing S is skipped together with its handlers. A
          // handler with an empty S is still added.
          if(kind.Length>0)
          {
            PendingObject pending=new PendingObject();
            pending.SetKind(kind);
            pendingObjects.Add(pending);
            PdfSigning2.PdfArray handlers=requirement.GetArray("RH",false);
            if(handlers!=null)
            {
              int handlerIndex=0;while(handlerIndex<handlers.GetCount())
              {
                item=handlers.GetResolved(handlerIndex,true);
                if(PdfSigning2.PdfObject.IsType(item,4))
                {
                  ScriptEntry2 entry=new ScriptEntry2();
                  kind=((PdfSigning2.PdfDictionary)item).GetStringValue("S","",false);
                  entry.Kind=kind;
                  ((PdfSigning2.PdfDictionary)item).GetBytesInto("Script",false,buffer);
                  entry.Script=PdfSigning2.PdfHelper.ReadTextString(buffer.ToArray());
                  pending.AddScript(entry);
                }
              handlerIndex++;}
            }
          }
        }
      index++;}
    }
    
    /// <summary>
    /// Collects attachments from the EmbeddedFiles name tree. The file specification in each
    /// key/value pair becomes a PdfStream2 in EmbeddedFiles, but only when it has an EF stream.
    /// </summary>
    private void ReadEmbeddedFiles()
    {
      PdfSigning2.PdfDictionary namesDict=GetNamesDictionary();
      if(namesDict==null)
      {
        return;
      }
      PdfSigning2.PdfObject embedded=namesDict.GetValue("EmbeddedFiles");
      // Chains of references are resolved until a non-reference value remains. Here and below,
      // this lets both direct and indirect objects be accepted.
      while(PdfSigning2.PdfObject.IsType(embedded,12))
      {
        embedded=((PdfSigning2.PdfReference)embedded).GetResolvedValue();
      }
      if(PdfSigning2.PdfObject.IsType(embedded,4))
      {
        System.Collections.Generic.List<PdfSigning2.PdfDictionary> nodes=new System.Collections.Generic.List<PdfSigning2.PdfDictionary>();
        // CollectKidFields gathers the nodes of the tree starting at its root. Each gathered node
        // is then scanned for a Names array.
        CollectKidFields((PdfSigning2.PdfDictionary)embedded,nodes);
        PdfSigning2.ByteBuffer buffer=new PdfSigning2.ByteBuffer();
        int index=0;while(index<nodes.Count)
        {
          PdfSigning2.PdfArray names=nodes[index].GetArray("Names",false);
          if(names!=null)
          {
            // The Names array alternates key and value, and the number of pairs is the count
            // shifted right by one. With 5 entries this gives 2 pairs (0/1 and 2/3), so a trailing
            // odd entry is ignored.
            int pairIndex=0;while(pairIndex<(names.GetCount()>>1))
            {
              PdfSigning2.PdfObject key=names.Get(pairIndex<<1);
              PdfSigning2.PdfObject spec=names.Get((pairIndex<<1)+1);
              while(PdfSigning2.PdfObject.IsType(spec,12))
              {
                spec=((PdfSigning2.PdfReference)spec).GetResolvedValue();
              }
              if(PdfSigning2.PdfObject.IsType(spec,4))
              {
                PdfSigning2.PdfDictionary specDict=(PdfSigning2.PdfDictionary)spec;
                string type=specDict.GetStringValue("Type","",false);
                // Only specifications whose Type is "Filespec" or "F" are used. A specification
                // without a Type reads as "" and is skipped.
                if(type.Equals("Filespec")||type.Equals("F"))
                {
                  PdfSigning2.PdfDictionary efDict=specDict.GetDictionary("EF",false);
                  if(efDict!=null)
                  {
                    // The EF entry "UF" is chosen only when the specification has a non-empty UF
                    // name. Otherwise, or when EF has no UF, the code falls back to EF's "F"
                    // entry.
                    specDict.GetBytesInto("UF",false,buffer);
                    string unicodeName=PdfSigning2.PdfHelper.ReadTextString(buffer.ToArray());
                    PdfSigning2.PdfObject fileStream=null;
                    if(unicodeName.Length>0)
                    {
                      fileStream=efDict.GetValue("UF");
                    }
                    if(fileStream==null)
                    {
                      fileStream=efDict.GetValue("F");
                    }
                    if(fileStream!=null)
                    {
                      while(PdfSigning2.PdfObject.IsType(fileStream,12))
                      {
                        fileStream=((PdfSigning2.PdfReference)fileStream).GetResolvedValue();
                      }
                      // Only a stream value becomes an attachment. Any other type leaves the pair
                      // unused.
                      if(PdfSigning2.PdfObject.IsType(fileStream,13))
                      {
                        PdfSigning2.PdfStream2 attachment=new PdfSigning2.PdfStream2();
                        // The title comes from the name-tree key when that key is a string.
                        // Otherwise Title keeps its default.
                        if(PdfSigning2.PdfObject.IsType(key,14))
                        {
                          byte[] nameBytes=((PdfSigning2.PdfString)key).DecodeString();
                          attachment.Title=PdfSigning2.PdfHelper.ReadTextString(nameBytes);
                        }
                        // The specification's values are stored as follows: Author gets F, Subject
                        // gets the UF name, Keywords gets Desc, Producer gets AFRelationship,
                        // Creator gets the stream's Subtype, StreamDictionary gets the
                        // specification, and Filters gets the whole Names array.
                        specDict.GetBytesInto("F",false,buffer);
                        attachment.Author=PdfSigning2.PdfHelper.ReadTextString(buffer.ToArray());
                        attachment.Subject=unicodeName;
                        specDict.GetBytesInto("Desc",false,buffer);
                        attachment.Keywords=PdfSigning2.PdfHelper.ReadTextString(buffer.ToArray());
                        attachment.Source=(PdfSigning2.PdfStream)fileStream;
                        attachment.StreamDictionary=(PdfSigning2.PdfDictionary)spec;
                        string relationship=specDict.GetStringValue("AFRelationship","",false);
                        attachment.Producer=relationship;
                        attachment.Filters=names;
                        PdfSigning2.PdfDictionary streamDict=((PdfSigning2.PdfStream)fileStream).GetDictionary();
                        string subtype=streamDict.GetStringValue("Subtype","",false);
                        attachment.Creator=subtype;
                        PdfSigning2.PdfDictionary parameters=streamDict.GetDictionary("Params",false);
                        // The stream's Params supply these values: Length from Size (default -1),
                        // Clock from CreationDate, Timeout from ModDate, and DecodedData from a
                        // copy of the CheckSum bytes. Without Params, only Length is set, to -1.
                        if(parameters!=null)
                        {
                          attachment.Length=parameters.GetInteger("Size",-1,false);
                          parameters.GetBytesInto("CreationDate",false,buffer);
                          string date=PdfSigning2.PdfHelper.ReadTextString(buffer.ToArray());
                          attachment.Clock=PdfSigning2.PdfHelper.ParseDate(date);
                          parameters.GetBytesInto("ModDate",false,buffer);
                          date=PdfSigning2.PdfHelper.ReadTextString(buffer.ToArray());
                          attachment.Timeout=PdfSigning2.PdfHelper.ParseDate(date);
                          parameters.GetBytesInto("CheckSum",false,buffer);
                          attachment.DecodedData=StringHelper.CopyBytes(buffer.ToArray());
                        }
                        else
                        {
                          attachment.Length=-1;
                        }
                        EmbeddedFiles.Add(attachment);
                      }
                    }
                    
                  }
                }
              }
            pairIndex++;}
          }
        index++;}
      }
    }
    
    private void ReadSignatures()
    {
      // The DSS validation data is loaded before Root is checked, so ObjectTable is refreshed even
      // when no signatures can be read.
      LoadValidationInfo(ObjectTable);
      PdfSigning2.ByteBuffer buffer=new PdfSigning2.ByteBuffer();
      string fieldName="";
      // When the trailer's Root is not a dictionary, the method returns, and signatures and
      // signatureFields get nothing new.
      PdfSigning2.PdfObject value=Document.Trailer.ResolveValue("Root",true);
      if(!PdfSigning2.PdfObject.IsType(value,4))
      {
        return;
      }
      PdfSigning2.PdfDictionary root=(PdfSigning2.PdfDictionary)value;
      // A UR3 dictionary under Perms is validated with a null field, so ValidateSignature searches
      // the form for the field whose V is this dictionary. An EngineException drops this signature
      // without logging.
      PdfSigning2.PdfObject perms=root.ResolveValue("Perms",true);
      if(PdfSigning2.PdfObject.IsType(perms,4))
      {
        PdfSigning2.PdfObject usageRights=((PdfSigning2.PdfDictionary)perms).ResolveValue("UR3",true);
        if(PdfSigning2.PdfObject.IsType(usageRights,4))
        {
          PdfSigning2.PdfSignature urSignature=new PdfSigning2.PdfSignature();
          urSignature.Document=this;
          try
          {
            ValidateSignature((PdfSigning2.PdfDictionary)usageRights,null,urSignature);
            urSignature.IsSealed=true;
            urSignature.SignatureDictionary=(PdfSigning2.PdfDictionary)usageRights;
            // The UR3 signature's TimeStampUrl gets a fixed prefix followed by GenerateRandomId's
            // value. Field signatures get their field name here instead.
            urSignature.TimeStampUrl="UsageRightsSignature-";
            urSignature.TimeStampUrl+=PdfSigning2.PdfHelper.GenerateRandomId();
            signatures.Add(urSignature);
          }
          catch(PdfSigning2.EngineException)
          {
          }
        }
      }
      // Collects the top-level AcroForm Fields that resolve to dictionaries. Entries of any other
      // type are skipped.
      System.Collections.Generic.IList<PdfSigning2.PdfDictionary> fields=new System.Collections.Generic.List<PdfSigning2.PdfDictionary>();
      value=root.ResolveValue("AcroForm",true);
      if(PdfSigning2.PdfObject.IsType(value,4))
      {
        value=((PdfSigning2.PdfDictionary)value).ResolveValue("Fields",true);
        if(PdfSigning2.PdfObject.IsType(value,1))
        {
          PdfSigning2.PdfArray fieldArray=(PdfSigning2.PdfArray)value;
          int fieldIndex=0;while(fieldIndex<fieldArray.GetCount())
          {
            value=fieldArray.GetResolved(fieldIndex,true);
            if(PdfSigning2.PdfObject.IsType(value,4))
            {
              fields.Add((PdfSigning2.PdfDictionary)value);
            }
          fieldIndex++;}
        }
      }
      // When IncludeAllFields is set, the list first passes through CollectSignatureFields. In
      // every case it then passes through FlattenFieldTree before the scan below.
      if(IncludeAllFields)
      {
        CollectSignatureFields(fields);
      }
      FlattenFieldTree(fields);
      int index=0;while(index<fields.Count)
      {
        PdfSigning2.PdfDictionary field=fields[index];
        PdfSigning2.PdfObject fieldType=field.GetValue("FT");
        // Only fields whose own FT entry is the name Sig are handled. FT is read from the field
        // itself, not from its parents.
        if(PdfSigning2.PdfObject.IsType(fieldType,9)&&StringHelper.AreEqual(((PdfSigning2.PdfName)fieldType).GetName(),"Sig"))
        {
          field.GetBytesInto("T",false,buffer);
          fieldName=PdfSigning2.PdfHelper.ReadTextString(buffer.ToArray());
          // A non-empty partial name T is recorded in pendingNames for both signed and unsigned
          // signature fields.
          if(!StringHelper.IsNullOrEmpty(fieldName))
          {
            pendingNames.Add(fieldName);
          }
          // A V that resolves to a dictionary means the field is signed. A null V means the field
          // is unsigned. Any other V type is ignored.
          value=field.ResolveValue("V",true);
          if(PdfSigning2.PdfObject.IsType(value,4))
          {
            PdfSigning2.PdfDictionary sigDict=(PdfSigning2.PdfDictionary)value;
            // A dictionary that is already in signatures is skipped. This happens when two fields
            // share one V, or when the UR3 entry uses the same dictionary.
            if(!IsSignatureLoaded(sigDict))
            {
              PdfSigning2.PdfSignature signature=new PdfSigning2.PdfSignature();
              signature.Document=this;
              try
              {
                ValidateSignature(sigDict,field,signature);
                signature.IsSealed=true;
                signature.SignatureDictionary=sigDict;
                signature.TimeStampUrl=fieldName;
                signature.FullFieldName=BuildFieldName(sigDict,fieldName);
                signatures.Add(signature);
              }
              catch(PdfSigning2.EngineException ex)
              {
                // A failed validation is reported through SetChainStatus. The message includes the
                // field, the signature dictionary and the error details. The signature is dropped,
                // and the scan continues with the next field.
                string message="Ignore invalid signature: \n"+field.ToString();
                message=message+"\nSignature details: "+sigDict.ToString();
                message=message+"\nError: "+PdfSigning2.EngineException.GetDetails(ex);
                Context.SetChainStatus(2,message,"PDFInvalidSignature");
              }
            }
          }
          else if(value==null)
          {
            // For an unsigned field, Subject gets the partial name, Issuer the dotted full name
            // from BuildFieldName, SerialNumber gets TM, and PolicyOid gets TU.
            PdfSigning2.CertificateDetails details=new PdfSigning2.CertificateDetails();
            details.Subject=fieldName;
            details.Issuer=BuildFieldName(field,fieldName);
            field.GetBytesInto("TM",false,buffer);
            details.SerialNumber=PdfSigning2.PdfHelper.ReadTextString(buffer.ToArray());
            field.GetBytesInto("TU",false,buffer);
            details.PolicyOid=PdfSigning2.PdfHelper.ReadTextString(buffer.ToArray());
            details.Dictionary=field;
            details.Version=0;
            // Version keeps only the three low bits of Ff. For example, Ff 15 gives Version 7.
            int fieldFlags=field.GetInteger("Ff",0,false);
            if((fieldFlags&1)==1)
            {
              details.Version=details.Version|1;
            }
            if((fieldFlags&2)==2)
            {
              details.Version=details.Version|2;
            }
            if((fieldFlags&4)==4)
            {
              details.Version=details.Version|4;
            }
            details.Flags=0;
            PdfSigning2.PdfDictionary seedValue=field.GetDictionary("SV",false);
            if(seedValue!=null)
            {
              // The seed value's Ff is copied bit by bit for bits 1 to 256, so only the nine low
              // bits can reach Flags. For example, 0x3FF gives 511.
              int seedFlags=seedValue.GetInteger("Ff",0,false);
              if((seedFlags&1)==1)
              {
                details.Flags|=1;
              }
              if((seedFlags&2)==2)
              {
                details.Flags|=2;
              }
              if((seedFlags&4)==4)
              {
                details.Flags|=4;
              }
              if((seedFlags&8)==8)
              {
                details.Flags|=8;
              }
              if((seedFlags&16)==16)
              {
                details.Flags|=16;
              }
              if((seedFlags&32)==32)
              {
                details.Flags|=32;
              }
              if((seedFlags&64)==64)
              {
                details.Flags|=64;
              }
              if((seedFlags&128)==128)
              {
                details.Flags|=128;
              }
              if((seedFlags&256)==256)
              {
                details.Flags|=256;
              }
              // ContactAddress gets the seed value's Filter. SubjectNames gets each SubFilter
              // entry that is a name, and other entries are skipped.
              details.ContactAddress=seedValue.GetStringValue("Filter","",false);
              PdfSigning2.PdfArray list=seedValue.GetArray("SubFilter",false);
              if(list!=null)
              {
                int i=0;while(i<list.GetCount())
                {
                  PdfSigning2.PdfObject subFilter=list.GetResolved(i,true);
                  if(PdfSigning2.PdfObject.IsType(subFilter,9))
                  {
                    details.SubjectNames.Add(((PdfSigning2.PdfName)subFilter).GetName());
                  }
                i++;}
              }
              list=seedValue.GetArray("DigestMethod",false);
              if(list!=null)
              {
                // Each DigestMethod name is mapped to a numeric code and added to KeyUsageBits.
                // Names outside the five listed give -1 and are left out.
                int digest;
                int i=0;while(i<list.GetCount())
                {
                  PdfSigning2.PdfObject method=list.GetResolved(i,true);
                  if(PdfSigning2.PdfObject.IsType(method,9))
                  {
                    string methodName=((PdfSigning2.PdfName)method).GetName();
                    if(methodName.Equals("SHA1"))
                    {
                      digest=23;
                    }
                    else if(methodName.Equals("SHA256"))
                    {
                      digest=25;
                    }
                    else if(methodName.Equals("SHA384"))
                    {
                      digest=30;
                    }
                    else if(methodName.Equals("SHA512"))
                    {
                      digest=27;
                    }
                    else if(methodName.Equals("RIPEMD160"))
                    {
                      digest=31;
                    }
                    else 
                    {
                      digest=-1;
                    }
                    if(digest!=-1)
                    {
                      details.KeyUsageBits.Add(digest);
                    }
                  }
                i++;}
              }
              // Each Reasons entry that is a string is written into the buffer and added to
              // IssuerNames as text. Non-string entries are skipped.
              list=seedValue.GetArray("Reasons",false);
              if(list!=null)
              {
                int i=0;while(i<list.GetCount())
                {
                  PdfSigning2.PdfObject reason=list.GetResolved(i,true);
                  if(PdfSigning2.PdfObject.IsType(reason,14))
                  {
                    ((PdfSigning2.PdfString)reason).WriteString(buffer);
                    details.IssuerNames.Add(buffer.GetString());
                  }
                i++;}
              }
              // Summary gets the TimeStamp URL. IsCA is true only when the TimeStamp Ff equals
              // exactly 1. Without a TimeStamp dictionary, Summary is "" and IsCA is false.
              PdfSigning2.PdfDictionary timeStamp=seedValue.GetDictionary("TimeStamp",false);
              if(timeStamp!=null)
              {
                timeStamp.GetBytesInto("URL",false,buffer);
                details.Summary=buffer.GetString();
                int timeStampFlags=timeStamp.GetInteger("Ff",0,false);
                details.IsCA=timeStampFlags==1;
              }
              else
              {
                details.Summary="";
                details.IsCA=false;
              }
              // LegalAttestation names go into PolicyIds. IsSelfSigned gets AddRevInfo, which
              // defaults to false.
              list=seedValue.GetArray("LegalAttestation",false);
              if(list!=null)
              {
                int i=0;while(i<list.GetCount())
                {
                  PdfSigning2.PdfObject attestation=list.GetResolved(i,true);
                  if(PdfSigning2.PdfObject.IsType(attestation,9))
                  {
                    details.PolicyIds.Add(((PdfSigning2.PdfName)attestation).GetName());
                  }
                i++;}
              }
              details.IsSelfSigned=seedValue.GetBoolean("AddRevInfo",false,false);
            }
            // KeyAlgorithm stays fmaUnknown unless Lock has an Action of All, Include or Exclude.
            // PathLength comes from MapRevision applied to P, which defaults to -1.
            details.KeyAlgorithm=PdfSigning2.FieldMatchMode.fmaUnknown;
            PdfSigning2.PdfDictionary lockDict=field.GetDictionary("Lock",false);
            if(lockDict!=null)
            {
              int lockValue=lockDict.GetInteger("P",-1,false);
              details.PathLength=MapRevision(lockValue);
              string action=lockDict.GetStringValue("Action","",false);
              // An empty Action skips the Fields list entirely. A non-empty unknown Action keeps
              // fmaUnknown but still reads the Fields list.
              if(action.Length>0)
              {
                if(action.Equals("All"))
                {
                  details.KeyAlgorithm=PdfSigning2.FieldMatchMode.fmaAll;
                }
                else if(action.Equals("Include"))
                {
                  details.KeyAlgorithm=PdfSigning2.FieldMatchMode.fmaInclude;
                }
                else if(action.Equals("Exclude"))
                {
                  details.KeyAlgorithm=PdfSigning2.FieldMatchMode.fmaExclude;
                }
                PdfSigning2.PdfArray lockFields=lockDict.GetArray("Fields",false);
                if(lockFields!=null)
                {
                  // lockValue is reused as the loop index once its mapped value has been stored.
                  // Only string entries are added to AltNames.
                  lockValue=0;while(lockValue<lockFields.GetCount())
                  {
                    PdfSigning2.PdfObject lockField=lockFields.GetResolved(lockValue,true);
                    if(PdfSigning2.PdfObject.IsType(lockField,14))
                    {
                      ((PdfSigning2.PdfString)lockField).WriteString(buffer);
                      details.AltNames.Add(buffer.GetString());
                    }
                  lockValue++;}
                }
              }
            }
            // The widget is the field itself when its Type is Annot, as with a merged field and
            // widget. Otherwise it is the first kid whose Type is Annot. With no such kid, no page
            // or rectangle data is set.
            PdfSigning2.PdfDictionary widget=field;
            if(!widget.GetStringValue("Type","",false).Equals("Annot"))
            {
              PdfSigning2.PdfArray kids=widget.GetArray("Kids",false);
              widget=null;
              if(kids!=null)
              {
                int i=0;while(i<kids.GetCount())
                {
                  PdfSigning2.PdfObject kid=kids.GetResolved(i,true);
                  if(PdfSigning2.PdfObject.IsType(kid,4)&&((PdfSigning2.PdfDictionary)kid).GetStringValue("Type","",false).Equals("Annot"))
                  {
                    widget=(PdfSigning2.PdfDictionary)kid;
                    break;
                  }
                i++;}
              }
            }
            if(widget!=null)
            {
              PdfSigning2.PdfDictionary pageRef=widget.GetDictionary("AP",false);
              // IsPrimary starts as true when the widget has no AP dictionary. A degenerate
              // rectangle below can also set it.
              details.IsPrimary=pageRef==null;
              // The page is found first by checking whether P is the same dictionary as a Pages
              // entry. If that fails, the code scans each page's Annots for a reference that
              // resolves to this widget. Direct, non-reference entries in Annots are not matched,
              // and pageIndex stays -1 when nothing matches.
              pageRef=widget.GetDictionary("P",false);
              int pageIndex=-1;
              if(pageRef!=null)
              {
                int i=0;while(i<Pages.Count)
                {
                  if(ReferenceEquals(Pages[i].Dictionary,pageRef))
                  {
                    pageIndex=i;
                    break;
                  }
                i++;}
              }
              if(pageIndex<0)
              {
                int i=0;while(i<Pages.Count&&pageIndex<0)
                {
                  PdfSigning2.AnnotationRef page=Pages[i];
                  if(page.Dictionary!=null)
                  {
                    PdfSigning2.PdfArray annots=page.Dictionary.GetArray("Annots",false);
                    if(annots!=null)
                    {
                      int annotIndex=0;while(annotIndex<annots.GetCount())
                      {
                        value=annots.Get(annotIndex);
                        if(PdfSigning2.PdfObject.IsType(value,12))
                        {
                          value=((PdfSigning2.PdfReference)value).GetResolvedValue();
                          if(ReferenceEquals(value,widget))
                          {
                            pageIndex=i;
                            break;
                          }
                        }
                      annotIndex++;}
                    }
                  }
                i++;}
              }
              details.KeyUsage=pageIndex;
              PdfSigning2.PdfArray rect=widget.GetArray("Rect",false);
              if(rect!=null&&rect.GetCount()==4)
              {
                PdfSigning2.PdfObject rectX1=rect.Get(0);
                PdfSigning2.PdfObject rectY1=rect.Get(1);
                PdfSigning2.PdfObject rectX2=rect.Get(2);
                PdfSigning2.PdfObject rectY2=rect.Get(3);
                if(PdfSigning2.PdfObject.IsType(rectX1,11)&&PdfSigning2.PdfObject.IsType(rectY1,11)&&PdfSigning2.PdfObject.IsType(rectX2,11)&&PdfSigning2.PdfObject.IsType(rectY2,11))
                {
                  double x1=((PdfSigning2.PdfReal)rectX1).GetDouble();
                  double y1=((PdfSigning2.PdfReal)rectY1).GetDouble();
                  double x2=((PdfSigning2.PdfReal)rectX2).GetDouble();
                  double y2=((PdfSigning2.PdfReal)rectY2).GetDouble();
                  // The normalised rectangle is stored as corner and size: RectLeft holds the
                  // smaller x, RectBottom the smaller y, RectWidth the width and RectHeight the
                  // height; for [100 50 300 80] these are 100, 50, 200 and 30.
                  details.RectLeft=PdfSigning2.PdfHelper.MinDouble(x1,x2);
                  details.RectBottom=PdfSigning2.PdfHelper.MinDouble(y1,y2);
                  details.RectWidth=PdfSigning2.PdfHelper.MaxDouble(x1,x2)-details.RectLeft;
                  details.RectHeight=PdfSigning2.PdfHelper.MaxDouble(y1,y2)-details.RectBottom;
                  // A width or height below 1e-05 also marks IsPrimary. For example, [0 0 0 0]
                  // does this.
                  if(details.RectWidth<1e-05||details.RectHeight<1e-05)
                  {
                    details.IsPrimary=true;
                  }
                }
              }
            }
            // The details are added even when no widget was found. In that case the page and
            // rectangle values keep their defaults.
            signatureFields.Add(details);
          }
        }
      index++;}
      // Signatures are put in order of their dictionaries' end offsets only when there is more
      // than one.
      if(signatures.Count>1)
      {
        SortSignaturesByPosition(signatures);
      }
    }
    
    /// <summary>
    /// Bubble sort: each pass runs from the end toward pass and moves a signature ahead of its
    /// neighbour when its end offset is strictly smaller. Equal offsets keep their order, and a
    /// pass with no swap ends the sort early. For example, offsets [300,100,200] become
    /// [100,300,200] after pass 0 and [100,200,300] after pass 1.
    /// </summary>
    private static void SortSignaturesByPosition(System.Collections.Generic.IList<PdfSigning2.PdfSignature> list)
    {
      if(list==null||list.Count<=1)
      {
        return;
      }
      int last=list.Count-1;
      bool swapped;
      int pass=0;while(pass<last)
      {
        swapped=false;
        int index=last;while(index>pass)
        {
          PdfSigning2.PdfSignature current=list[index];
          PdfSigning2.PdfSignature previous=list[index-1];
          
          // Each signature must have a SignatureDictionary. ReadSignatures sets one on every
          // signature it adds.
          long currentOffset=current.SignatureDictionary.GetEndOffset();
          long previousOffset=previous.SignatureDictionary.GetEndOffset();
          if(currentOffset<previousOffset)
          {
            PdfSigning2.PdfSignature moved=current;
            list.RemoveAt(index);
            list.Insert(index-1,moved);
            swapped=true;
          }
          index--;}
        if(!swapped)
        {
          return;
        }
        pass++;}
    }
    
    /// <summary>
    /// Matches by object identity, not by content. Two equal but separate dictionaries both count
    /// as unloaded.
    /// </summary>
    private bool IsSignatureLoaded(PdfSigning2.PdfObject signatureDict)
    {
      int index=0;while(index<signatures.Count)
      {
        if(ReferenceEquals(signatures[index].SignatureDictionary,signatureDict))
        {
          return true;
        }
      index++;}
      return false;
    }
    
    /// <summary>
    /// Builds the dotted full name by walking Parent links and putting each non-empty ancestor T in
    /// front of the name. For example, "sig1" under "form" under an untitled root gives
    /// "form.sig1", and an empty starting name gives "form.".
    /// </summary>
    private string BuildFieldName(PdfSigning2.PdfDictionary field,string name)
    {
      PdfSigning2.PdfDictionary current=field;
      PdfSigning2.PdfDictionary parent=null;
      PdfSigning2.ByteBuffer buffer=new PdfSigning2.ByteBuffer();
      string fullName=name;
      while(current!=null)
      {
        PdfSigning2.PdfObject parentValue=current.ResolveValue("Parent",true);
        if(PdfSigning2.PdfObject.IsType(parentValue,4))
        {
          parent=(PdfSigning2.PdfDictionary)parentValue;
        }
        else
        {
          parent=null;
        }
        // A dictionary that is its own Parent ends the walk, so that one-step loop cannot repeat.
        if(ReferenceEquals(current,parent))
        {
          current=null;
        }
        else
        {
          current=parent;
        }
        if(current!=null)
        {
          buffer.Clear();
          current.GetBytesInto("T",false,buffer);
          string partialName=PdfSigning2.PdfHelper.ReadTextString(buffer.ToArray());
          if(partialName.Length>0)
          {
            fullName=partialName+"."+fullName;
          }
        }
      }
      return fullName;
    }
    
    /// <summary>
    /// Rebuilds the archive from the catalog's DSS. Each Certs stream goes to AddOtherRevInfo, and
    /// a failure there is ignored for that entry. OCSP and CRL streams are decoded, cut to their
    /// DER sequence with GetDerSequenceBytes, and added without a catch, so their errors reach the
    /// caller.
    /// </summary>
    private void LoadValidationInfo(PdfSigning2.RevocationInfoArchive archive)
    {
      archive.Clear();
      PdfSigning2.PdfDictionary dss=GetCatalog().GetDictionary("DSS",false);
      if(dss==null)
      {
        return;
      }
      byte[] data=PdfConstants.EmptyBytes;
      PdfSigning2.PdfArray entries=dss.GetArray("Certs",false);
      if(entries!=null)
      {
        int index=0;while(index<entries.GetCount())
        {
          PdfSigning2.PdfObject cert=entries.GetResolved(index,true);
          // Entries that do not resolve to streams are skipped in all three arrays.
          if(PdfSigning2.PdfObject.IsType(cert,13))
          {
            data=((PdfSigning2.PdfStream)cert).GetDecodedData();
            try
            {
              archive.AddOtherRevInfo(data);
            }
            catch(PdfSigning2.EngineException)
            {
            }
          }
        index++;}
      }
      entries=dss.GetArray("OCSPs",false);
      if(entries!=null)
      {
        int index=0;while(index<entries.GetCount())
        {
          PdfSigning2.PdfObject ocsp=entries.GetResolved(index,true);
          if(PdfSigning2.PdfObject.IsType(ocsp,13))
          {
            data=((PdfSigning2.PdfStream)ocsp).GetDecodedData();
            data=PdfSigning2.PdfHelper.GetDerSequenceBytes(data);
            archive.AddOcspBytes(data);
          }
        index++;}
      }
      entries=dss.GetArray("CRLs",false);
      if(entries!=null)
      {
        int index=0;while(index<entries.GetCount())
        {
          PdfSigning2.PdfObject crl=entries.GetResolved(index,true);
          if(PdfSigning2.PdfObject.IsType(crl,13))
          {
            data=((PdfSigning2.PdfStream)crl).GetDecodedData();
            data=PdfSigning2.PdfHelper.GetDerSequenceBytes(data);
            archive.AddCrlBytes(data);
          }
        index++;}
      }
    }
    
    
    /// <summary>
    /// Fills signature from a signature dictionary, then attaches a security handler. Structural
    /// problems throw EngineException 882, which ReadSignatures catches to drop the signature.
    /// </summary>
    private void ValidateSignature(PdfSigning2.PdfDictionary signatureDict,PdfSigning2.PdfDictionary field,PdfSigning2.PdfSignature signature)
    {
      signatureDict.GetStringValue("Type","Sig",false);
      string filter=signatureDict.GetStringValue("Filter","",true);
      string subFilter=signatureDict.GetStringValue("SubFilter","",false);
      PdfSigning2.ByteBuffer buffer=new PdfSigning2.ByteBuffer();
      signatureDict.GetBytesInto("Contents",true,buffer);
      // Contents must resolve to a string object. Otherwise the signature is rejected.
      PdfSigning2.PdfObject value=signatureDict.ResolveValue("Contents",true);
      if(PdfSigning2.PdfObject.IsType(value,14))
      {
        signature.Contents=(PdfSigning2.PdfString)value;
      }
      else
      {
        throw new PdfSigning2.EngineException(882,"Invalid signature information.");
      }
      // The array form of Cert is requested, with certRequired as its flag, only when no Cert byte
      // string was read. certRequired is true only for the adbe.x509.rsa_sha1 subfilter.
      bool certRequired=subFilter.Equals("adbe.x509.rsa_sha1");
      PdfSigning2.ByteBuffer certBuffer=new PdfSigning2.ByteBuffer();
      signatureDict.GetBytesInto("Cert",false,certBuffer);
      if(certBuffer.GetLength()==0)
      {
        signatureDict.GetArray("Cert",certRequired);
      }
      PdfSigning2.PdfArray byteRange=signatureDict.GetArray("ByteRange",true);
      // A Reference array is turned into SignatureDictionaryReference entries by ReadByteRange.
      // These entries decide the kind below.
      value=signatureDict.ResolveValue("Reference",true);
      if(PdfSigning2.PdfObject.IsType(value,1))
      {
        ReadByteRange((PdfSigning2.PdfArray)value,signature);
      }
      System.Collections.Generic.List<PdfSigning2.PdfDictionary> visited=new System.Collections.Generic.List<PdfSigning2.PdfDictionary>();
      // With no field given, as in the UR3 case, the code searches the AcroForm tree from Root for
      // the field whose V is this exact dictionary.
      if(field==null)
      {
        value=Document.Trailer.ResolveValue("Root",true);
        if(PdfSigning2.PdfObject.IsType(value,4))
        {
          field=FindSignatureField((PdfSigning2.PdfDictionary)value,signatureDict,visited);
        }
      }
      int referenceCount=signature.GetReferenceCount();
      int kind;
      int index;
      // Only the first reference sets the kind: 0 when there are no references, 1 for FieldMDP or
      // DocMDP, 2 for UR or UR3, 3 for Identity, and 4 for anything else.
      if(referenceCount==0)
      {
        kind=0;
      }
      else
      {
        PdfSigning2.SignatureDictionaryReference first=signature.GetReference(0);
        if(first.TransformKind==PdfSigning2.TransformMethod.tmFieldMDP||first.TransformKind==PdfSigning2.TransformMethod.tmDocMDP)
        {
          kind=1;
        }
        else if(first.TransformKind==PdfSigning2.TransformMethod.tmUR||first.TransformKind==PdfSigning2.TransformMethod.tmUR3)
        {
          kind=2;
        }
        else if(first.TransformKind==PdfSigning2.TransformMethod.tmIdentity)
        {
          kind=3;
        }
        else 
        {
          kind=4;
        }
      }
      signature.IsSigned=false;
      // For kind 1, the last FieldMDP and last DocMDP indices are found. Only a FieldMDP with no
      // DocMDP sets IsSigned. Profile, Format and Warnings are then copied from that reference,
      // kind is reset to 0, and ValidationLevel comes from the field's Lock P (default 3). When a
      // DocMDP reference exists, kind stays 1 and IsSigned stays false.
      if(kind==1)
      {
        int fieldMdpIndex=-1;
        int docMdpIndex=-1;
        index=0;while(index<referenceCount)
        {
          PdfSigning2.SignatureDictionaryReference reference=signature.GetReference(index);
          if(reference.TransformKind==PdfSigning2.TransformMethod.tmFieldMDP)
          {
            fieldMdpIndex=index;
          }
          else if(reference.TransformKind==PdfSigning2.TransformMethod.tmDocMDP)
          {
            docMdpIndex=index;
          }
        index++;}
        if(fieldMdpIndex>=0&&docMdpIndex==-1)
        {
          PdfSigning2.SignatureDictionaryReference fieldMdp=signature.GetReference(fieldMdpIndex);
          signature.IsSigned=true;
          signature.Profile=fieldMdp.DataRef;
          signature.Format=fieldMdp.FieldAction;
          signature.Warnings.Clear();
          index=0;while(index<fieldMdp.FieldNames.Count)
          {
            signature.Warnings.Add(fieldMdp.FieldNames[index]);
          index++;}
          kind=0;
          if(field!=null)
          {
            value=field.ResolveValue("Lock",true);
            if(PdfSigning2.PdfObject.IsType(value,4))
            {
              int permission=((PdfSigning2.PdfDictionary)value).GetInteger("P",3,false);
              signature.ValidationLevel=MapRevision(permission);
            }
          }
        }
      }
      buffer=new PdfSigning2.ByteBuffer();
      signatureDict.GetArray("Changes",false);
      signatureDict.GetBytesInto("Name",false,buffer);
      signature.SignerName=PdfSigning2.PdfHelper.ReadTextString(buffer.ToArray());
      signatureDict.GetBytesInto("M",false,buffer);
      string signingTime=PdfSigning2.PdfHelper.ReadTextString(buffer.ToArray());
      signature.SigningTime=PdfSigning2.PdfHelper.ParseDate(signingTime);
      signatureDict.GetBytesInto("Location",false,buffer);
      signature.Location=PdfSigning2.PdfHelper.ReadTextString(buffer.ToArray());
      signatureDict.GetBytesInto("Reason",false,buffer);
      signature.Reason=PdfSigning2.PdfHelper.ReadTextString(buffer.ToArray());
      signatureDict.GetBytesInto("ContactInfo",false,buffer);
      signature.ContactInfo=PdfSigning2.PdfHelper.ReadTextString(buffer.ToArray());
      // DocumentDigest gets a copy of the bytes stored under CustomPropertyKey.
      signatureDict.GetBytesInto(CustomPropertyKey,false,buffer);
      signature.DocumentDigest=StringHelper.CopyBytes(buffer.ToArray());
      signatureDict.GetInteger("R",0,false);
      signatureDict.GetInteger("V",0,false);
      PdfSigning2.PdfDictionary buildProperties=signatureDict.GetDictionary("Prop_Build",false);
      signatureDict.GetInteger("Prop_AuthTime",0,false);
      signatureDict.GetStringValue("Prop_AuthType","",false);
      int pageIndex=-1;
      bool invisible=true;
      // Page and rectangle come from the field dictionary itself, not from a widget kid. The page
      // is matched only by comparing P's identity against Pages, and pageIndex stays -1 when there
      // is no match.
      if(field!=null)
      {
        PdfSigning2.PdfDictionary pageRef=field.GetDictionary("AP",false);
        // invisible starts as true and is cleared only when the field has an AP dictionary. An
        // empty rectangle below can set it again.
        invisible=pageRef==null;
        pageRef=field.GetDictionary("P",false);
        index=0;while(index<Pages.Count)
        {
          if(ReferenceEquals(Pages[index].Dictionary,pageRef))
          {
            pageIndex=index;
            break;
          }
        index++;}
        PdfSigning2.PdfArray rect=field.GetArray("Rect",false);
        if(rect!=null&&rect.GetCount()==4)
        {
          PdfSigning2.PdfObject rectX1=rect.Get(0);
          PdfSigning2.PdfObject rectY1=rect.Get(1);
          PdfSigning2.PdfObject rectX2=rect.Get(2);
          PdfSigning2.PdfObject rectY2=rect.Get(3);
          if(PdfSigning2.PdfObject.IsType(rectX1,11)&&PdfSigning2.PdfObject.IsType(rectY1,11)&&PdfSigning2.PdfObject.IsType(rectX2,11)&&PdfSigning2.PdfObject.IsType(rectY2,11))
          {
            signature.PageState.ShowBackground=false;
            signature.PageState.ShowPublicKeyLabel=false;
            // The rectangle is not normalised. Left gets x1, Top gets y1, and the size is x2-x1 by
            // y2-y1. [100 50 300 80] gives 100, 50, 200 and 30, while a reversed [300 80 100 50]
            // gives a negative size and marks the widget invisible.
            signature.PageState.Left=((PdfSigning2.PdfReal)rectX1).GetDouble();
            signature.PageState.Top=((PdfSigning2.PdfReal)rectY1).GetDouble();
            double x2=((PdfSigning2.PdfReal)rectX2).GetDouble();
            double y2=((PdfSigning2.PdfReal)rectY2).GetDouble();
            signature.PageState.WidgetWidth=x2-signature.PageState.Left;
            signature.PageState.WidgetHeight=y2-signature.PageState.Top;
            if(signature.PageState.WidgetWidth<1e-05||signature.PageState.WidgetHeight<1e-05)
            {
              invisible=true;
            }
          }
        }
      }
      signature.SignatureKind=kind;
      signature.IsWidgetInvisible=invisible;
      signature.SetPageIndex(pageIndex);
      if(buildProperties!=null)
      {
        signature.ValidationState.FromDictionary(buildProperties);
      }
      // ByteRange must hold start/length pairs that are all real objects. An odd count or another
      // type throws 882, and each pair is added as integers.
      if(byteRange.GetCount()%2!=0)
      {
        throw new PdfSigning2.EngineException(882,"Invalid signature information.");
      }
      index=0;while(index<byteRange.GetCount())
      {
        PdfSigning2.PdfObject start=byteRange.Get(index);
        PdfSigning2.PdfObject length=byteRange.Get(index+1);
        if(!PdfSigning2.PdfObject.IsType(start,11)||!PdfSigning2.PdfObject.IsType(length,11))
        {
          throw new PdfSigning2.EngineException(882,"Invalid signature information.");
        }
        signature.AddByteRange(((PdfSigning2.PdfReal)start).GetInt(),((PdfSigning2.PdfReal)length).GetInt());
      index+=2;}
      // When UseObjectStreams is set, a handler is looked up by filter and subfilter. A lookup
      // error is logged. A missing handler, or one whose HasNoKeyLength is false, throws. Errors
      // from the two handler hooks are only logged, so the signature is still kept.
      if(UseObjectStreams)
      {
        PdfSigning2.SecurityHandler handler=null;
        try
        {
          handler=Context.FindChainCertificate(filter,subFilter,false,true);
        }
        catch(PdfSigning2.EngineException ex)
        {
          handler=null;
          Context.AddChainEntry(ex.GetCode(),ex.GetMessageText());
        }
        if(handler==null||!handler.HasNoKeyLength())
        {
          throw new PdfSigning2.EngineException("Invalid security handler.");
        }
        handler.Document=this;
        signature.SetSecurityHandler(handler);
        try
        {
          handler.CryptFilterHook(signatureDict,kind);
          handler.OnSetKeyVersion(signatureDict,kind);
        }
        catch(PdfSigning2.EngineException ex)
        {
          Context.AddChainEntry(ex.GetCode(),"Failed to load signature: "+signatureDict.ToString()+"\nMessage: "+ex.GetMessageText());
        }
      }
      else
      {
        // Without UseObjectStreams, the signature's security handler is set to null.
        signature.SetSecurityHandler(null);
      }
    }
    
    /// <summary>
    /// Turns each entry of a Reference array into a SignatureDictionaryReference. An entry that is
    /// not a dictionary rejects the signature with 882. HashAlgorithmId is overwritten on every
    /// entry, so the last reference decides it. A DocMDP entry also sets ChangeCount through
    /// MapRevision.
    /// </summary>
    private void ReadByteRange(PdfSigning2.PdfArray references,PdfSigning2.PdfSignature signature)
    {
      int index=0;while(index<references.GetCount())
      {
        PdfSigning2.PdfObject item=references.GetResolved(index,true);
        if(PdfSigning2.PdfObject.IsType(item,4))
        {
          PdfSigning2.SignatureDictionaryReference reference=signature.AddReference();
          reference.FromDictionary((PdfSigning2.PdfDictionary)item);
          signature.HashAlgorithmId=reference.DigestCode;
          if(reference.TransformKind==PdfSigning2.TransformMethod.tmDocMDP)
          {
            signature.ChangeCount=MapRevision(reference.PermissionLevel);
          }
        }
        else
        {
          throw new PdfSigning2.EngineException(882,"Invalid signature information.");
        }
      index++;}
    }
    
    /// <summary>
    /// Depth-first search for the field whose V is the same object as signatureDict. Kids are
    /// searched last to first, and before the node itself, so a matching descendant wins. The
    /// shared visited list stops revisits and cycles.
    /// </summary>
    private static PdfSigning2.PdfDictionary FindFieldByValue(PdfSigning2.PdfDictionary signatureDict,PdfSigning2.PdfObject node,PdfSigning2.PdfArray parentArray,System.Collections.Generic.IList<PdfSigning2.PdfDictionary> visited)
    {
      if(!PdfSigning2.PdfObject.IsType(node,4))
      {
        return null;
      }
      PdfSigning2.PdfDictionary nodeDict=(PdfSigning2.PdfDictionary)node;
      if(visited.IndexOf(nodeDict)>=0)
      {
        return null;
      }
      PdfSigning2.PdfDictionary result=null;
      visited.Add(nodeDict);
      PdfSigning2.PdfObject kidsValue=nodeDict.ResolveValue("Kids",true);
      if(PdfSigning2.PdfObject.IsType(kidsValue,1))
      {
        PdfSigning2.PdfArray kids=(PdfSigning2.PdfArray)kidsValue;
        int index=kids.GetCount()-1;while(index>=0)
        {
          result=FindFieldByValue(signatureDict,kids.GetResolved(index,true),kids,visited);
          if(result!=null)
          {
            return result;
          }
        index--;}
      }
      PdfSigning2.PdfObject fieldValue=nodeDict.ResolveValue("V",true);
      // The match is by reference identity. A V holding an equal copy of the dictionary is not
      // found.
      if(PdfSigning2.PdfObject.IsType(fieldValue,4)&&ReferenceEquals(fieldValue,signatureDict))
      {
        result=nodeDict;
      }
      return result;
    }
    
    /// <summary>
    /// Searches each top-level field tree in order and returns the first match. visited is shared
    /// across trees, so a node already reached through an earlier tree is not searched again.
    /// </summary>
    private static PdfSigning2.PdfDictionary FindSignatureField(PdfSigning2.PdfDictionary catalog,PdfSigning2.PdfDictionary signatureDict,System.Collections.Generic.IList<PdfSigning2.PdfDictionary> visited)
    {
      PdfSigning2.PdfObject value=catalog.ResolveValue("AcroForm",true);
      if(!PdfSigning2.PdfObject.IsType(value,4))
      {
        return null;
      }
      value=((PdfSigning2.PdfDictionary)value).ResolveValue("Fields",true);
      if(!PdfSigning2.PdfObject.IsType(value,1))
      {
        return null;
      }
      PdfSigning2.PdfArray fields=(PdfSigning2.PdfArray)value;
      int index=0;while(index<fields.GetCount())
      {
        value=fields.GetResolved(index,true);
        PdfSigning2.PdfDictionary found=FindFieldByValue(signatureDict,value,fields,visited);
        if(found!=null)
        {
          return found;
        }
      index++;}
      return null;
    }
    
    /// <summary>
    /// Bit 2 is checked before bit 1. Flags 3 and 2 give 3, flags 1 gives 2, and 0 or 4 give 1.
    /// </summary>
    private static int GetPermissionLevel(int flags)
    {
      if((flags&2)>0)
      {
        return 3;
      }
      if((flags&1)>0)
      {
        return 2;
      }
      return 1;
    }
    

  }
}

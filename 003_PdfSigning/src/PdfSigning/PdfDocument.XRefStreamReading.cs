/*
 * Reads a PDF cross-reference stream and loads its rows into Xref. It first takes the stream
 * bytes, inflating them when the Filter is FlateDecode. It then reads Size, Index and W from the
 * stream dictionary and walks each Index subsection row by row. Every row is decoded from
 * fixed-width fields and recorded as a free, in-file or compressed entry. The returned Marker
 * carries the dictionary and the stream, and any failure is rethrown as a PdfException with code
 * 817.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
namespace PdfSigning{
partial class PdfDocument:DocumentBase{
private async Task<Marker> ReadXRefStreamAsync(PdfStream2 ObjectStream)
	{ ConfigNode dictionary=ObjectStream.GetDictionary();
		if (dictionary==null)
			throw new PdfException(817,"Invalid cross-reference stream: Illegal stream dictionary.");
		
string filter;
byte[] bytes=SecurityProviderBase.EmptyBytes;
		Object filterValue=await dictionary.GetTextOrAsync("Filter","",false);
		// A missing Filter reads as the empty string, which means the content is raw; any other
		// named filter is rejected.
		if ((filter=(String)filterValue).Equals("FlateDecode"))
			bytes=PdfUtil.DecodeFlateStream(await ObjectStream.ExtractStreamContentAsync(),dictionary);
		else if (filter.Length>0)
			throw new PdfException(807,"Unsupported Encoding filter.");
		else
			bytes=await ObjectStream.ExtractStreamContentAsync();
		
			Marker result=Marker.Create(this);
			result.SetHolder(dictionary);
			result.SetFlagged(true);
			result.SetSink(ObjectStream);
			
try
		{ 
int count=await dictionary.GetIntAsync("Size",0,true);
			PdfArray array;
			array=await dictionary.GetQuadAsync("Index",false);
			
// Without Index, one subsection [0 Size] is assumed. It is also stored back into the dictionary so
// later readers see the same default.
if (array==null)
			{ 
				array=PdfArray.Create(this);
				await PdfUtil.WriteIntegerObjectAsync(array,0);
				await PdfUtil.WriteIntegerObjectAsync(array,count);
				await dictionary.AddEntryAsync("Index",array);
			}
			else
			{ 
				// Index holds start/count pairs, so an odd length cannot be split into
				// subsections.
				if (array.Count()%2==1)
					throw new PdfException(817,"Invalid index in cross-reference stream.");
			
				for (int i=0;i<array.Count();i++)
					if (!PdfObject.IsType(array.Get(i),11))
						throw new PdfException(817,"Invalid value in cross-reference stream.");
			}
			
PdfArray widths=await dictionary.GetQuadAsync("W",true);
			
if (widths.Count()!=3)
				throw new PdfException(817,"Invalid W entry in a cross-reference stream.");
			
PdfObject typeWidthObject=widths.Get(0);
			
PdfObject offsetWidthObject=widths.Get(1);
			PdfObject indexWidthObject=widths.Get(2);
			
if (PdfObject.IsType(typeWidthObject,11)&&PdfObject.IsType(offsetWidthObject,11)&&PdfObject.IsType(indexWidthObject,11))
			{ 
				int typeWidth=((NumericField)typeWidthObject).AsInt();
				int offsetWidth=((NumericField)offsetWidthObject).AsInt();
				
int indexWidth=((NumericField)indexWidthObject).AsInt();
				
				if (typeWidth<0||typeWidth>4||offsetWidth<0||offsetWidth>8||indexWidth<0||indexWidth>4)
					throw new PdfException(817,"Invalid W entry in a cross-reference stream.");
				// Row size in bytes, for example W [1 2 1] gives 4 bytes per row.
				long rowWidth=(long)typeWidth+offsetWidth+indexWidth;
				
// Read cursor into bytes, shared by all subsections, so their rows are read back to back.
int[] position={0};
				
// Index [0 5 10 3] gives two subsections: objects 0–4 and objects 10–12.
for (int i=0;i<array.Count()>>1;i++)
				{ 
					int objectNumber=((NumericField)array.Get(i<<1)).AsInt();
					int entryCount=((NumericField)array.Get((i<<1)+1)).AsInt();
					
					// The sums are done in long so a huge start or count cannot overflow past the
					// Size check.
					if (objectNumber<0||entryCount<0||(long)objectNumber+entryCount>count)
						throw new PdfException(817,"Invalid index in cross-reference stream.");
					// With a 4-byte row, 5 entries need 20 bytes beyond the cursor before any row
					// is read.
					if ((long)position[0]+rowWidth*entryCount>bytes.Length)
						throw new PdfException(817,"Invalid cross-reference stream: Stream data is too short.");
					
for (int j=0;j<entryCount;j++)
					{ 
						int entryType=ReadPackedInt(bytes,position,typeWidth,1);
						long entryOffset=ReadPackedLong(bytes,position,offsetWidth,0);
						int entryIndex=ReadPackedInt(bytes,position,indexWidth,0);
						
if (entryType==0)
							Xref.SetEntry(objectNumber,0,0L,false,false);
						else if (entryType==1)
							Xref.SetEntry(objectNumber,entryIndex,entryOffset,false,false);
						else if (entryType==2)
						{ Xref.SetCompressedEntry(objectNumber,0,(int)entryOffset,entryIndex,false,false);
							IsValidated=true;
						}
						objectNumber++;
					}
				}
			}
			else
				throw new PdfException(817,"Invalid W entry in a cross-reference stream.");
			
array=null;
			return result;
		}
		catch (Exception error)
		{ string message="Invalid cross-reference stream: ";
			message+=PdfException.Describe(error);
			// Errors thrown above, PdfExceptions included, are wrapped again, so callers always
			// get code 817 with this prefix.
			throw new PdfException(error,817,message);
		}
	
}
}
}

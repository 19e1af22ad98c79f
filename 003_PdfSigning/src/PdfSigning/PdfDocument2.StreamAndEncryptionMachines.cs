/*
 * Async state machines that carry out PdfDocument2's signing and decryption steps.
 * ReadStreamStateMachine takes the first signature field that still needs work. It fills any
 * reference digest slots, writes the byte range array into its reserved slot, feeds the two ranges
 * around the Contents window to the field's handler, and writes the handler's encoded result into
 * that window in place. CopyRangeStateMachine reads a span of a stream in chunks into a handler,
 * and RemoveEncryptionStateMachine and EncryptionCheckStateMachine act on the document's current
 * security handler. Each machine keeps its pending awaiter in a field and stores its progress in
 * State, with -2 meaning finished.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace PdfSigning;

internal partial class PdfDocument2 : DocumentBase, IPdfSaver
{
	/// <summary>
	/// Streams a span of Source into Buffer. It seeks to Offset, then reads at most 8192 bytes at a
	/// time and passes each chunk to TryProcessBytes until EndOffset bytes are consumed or a read
	/// returns nothing. EndOffset is used as a remaining byte count, not as an absolute position.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	private struct CopyRangeStateMachine : IAsyncStateMachine
	{
		/// <summary>
		/// 0 means a read is pending in Awaiter, -1 means running or not yet started, and -2 means
		/// finished.
		/// </summary>
		public int State;
		public AsyncTaskMethodBuilder Builder;
		public StreamAdapter Source;
		public long Offset;
		public long EndOffset;
		public AnnotationWriter Buffer;
		/// <summary>
		/// Chunk buffer, allocated on first entry and dropped when the machine finishes or fails.
		/// </summary>
		private byte[] Buffer2;
		private TaskAwaiter<int> Awaiter;
		void IAsyncStateMachine.MoveNext()
		{
			int num = State;
			try
			{
				// Only the first entry allocates and seeks; a resumption must keep the current
				// stream position and buffer.
				if (num != 0)
				{
					Buffer2 = new byte[8192];
					Source.SetPosition(Offset);
				}
				// On resumption the loop is entered regardless of EndOffset so the pending read's
				// result is still collected.
				while (num == 0 || EndOffset > 0)
				{
					TaskAwaiter<int> awaiter;
					if (num != 0)
					{
						// Asks for the smaller of the remaining count and the buffer size; with
						// 20000 bytes left the reads request 8192, 8192, then 3616, so the cast
						// never overflows.
						int count = (int)PdfUtil.MinLong(EndOffset, Buffer2.Length);
						awaiter = Source.ReadAsync(Buffer2, 0, count).GetAwaiter();
						if (!awaiter.IsCompleted)
						{
							State = 0;
							Awaiter = awaiter;
							Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
							return;
						}
					}
					else
					{
						awaiter = Awaiter;
						Awaiter = default(TaskAwaiter<int>);
						// Resetting the local as well as State makes the next iteration issue a
						// fresh read instead of taking the resume branch again.
						num = -1;
						State = -1;
					}
					int read = awaiter.GetResult();
					// A non-positive count ends copying early, so a stream shorter than requested
					// finishes without error and leaves EndOffset positive.
					if (read <= 0)
					{
						break;
					}
					Buffer.TryProcessBytes(Buffer2, 0, read);
					// The remaining count shrinks by what was actually read, which may be less
					// than requested.
					EndOffset -= read;
				}
			}
			catch (Exception ex)
			{
				State = -2;
				Buffer2 = null;
				Builder.SetException(ex);
				return;
			}
			State = -2;
			Buffer2 = null;
			Builder.SetResult();
		}
		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			Builder.SetStateMachine(stateMachine);
		}
	}
	/// <summary>
	/// Sets Owner's prefix character to a space, then awaits Owner.InitializeAsync over Position
	/// and Count; State 0 is its only await point.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	private struct FlushStateMachine : IAsyncStateMachine
	{
		public int State;
		public AsyncTaskMethodBuilder Builder;
		public Tile Owner;
		public int Position;
		public int Count;
		private TaskAwaiter Awaiter;
		void IAsyncStateMachine.MoveNext()
		{
			int num = State;
			try
			{
				TaskAwaiter awaiter;
				if (num != 0)
				{
					// Runs only on first entry, never on resumption, and always before
					// InitializeAsync is called.
					Owner.SetPrefixChar(' ');
					awaiter = Owner.InitializeAsync(Position, Count).GetAwaiter();
					if (!awaiter.IsCompleted)
					{
						State = 0;
						Awaiter = awaiter;
						Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
						return;
					}
				}
				else
				{
					awaiter = Awaiter;
					Awaiter = default(TaskAwaiter);
					State = -1;
				}
				awaiter.GetResult();
			}
			catch (Exception ex)
			{
				State = -2;
				Builder.SetException(ex);
				return;
			}
			State = -2;
			Builder.SetResult();
		}
		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			Builder.SetStateMachine(stateMachine);
		}
	}

	/// <summary>
	/// Drives the main signing pass. The named step constants (100 to 108) are kept apart from the
	/// numbers 0 to 15 that name await points. A resumed State therefore lands directly on the case
	/// that collects that await's result, while any negative State starts at StepStart.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	private struct ReadStreamStateMachine : IAsyncStateMachine
	{
		private const int StepStart = 100;

		private const int StepApplyDigest = 101;

		private const int StepNextReference = 102;

		private const int StepReferenceLoop = 103;

		private const int StepReferenceDone = 104;

		private const int StepByteRange = 105;

		private const int StepCopyRanges = 106;

		private const int StepProcess = 107;

		private const int StepDone = 108;

		public int State;

		public AsyncTaskMethodBuilder Builder;

		public PdfDocument2 Owner;

		public StreamAdapter Output;

		/// <summary>
		/// Length of the encoded digest written into DigestValue; it becomes the second number of
		/// the DigestLocation array.
		/// </summary>
		private int ContentStart;

		/// <summary>
		/// Holds the transformed reference bytes during the digest steps, then the handler's
		/// output, and finally the padded bytes written into Contents.
		/// </summary>
		private ByteBuffer2 SignedBuffer;

		private ByteBuffer2 ScratchBuffer;

		/// <summary>
		/// Reused: during the digest steps it is the absolute offset of DigestValue. From
		/// StepByteRange on it is the absolute offset of the Contents window, which is also the
		/// length of the first range.
		/// </summary>
		private long RangeSize;

		private PdfSigner CurrentSignature;

		private long SignatureLength;

		/// <summary>
		/// Absolute offset of the Appearance slot that receives the byte range array.
		/// </summary>
		private long SecondRangeSize;

		/// <summary>
		/// Reserved size of that slot; it must be exactly 46.
		/// </summary>
		private long SecondRangeLength;

		/// <summary>
		/// These four fields form the byte range array in order: start of the first range (0), its
		/// length, start of the second range just past the Contents window, and that range's length
		/// up to the end of Output.
		/// </summary>
		private long FirstOffset;

		private long SecondOffset;

		private long SignatureOffset;

		private long TailOffset;

		private PdfArray ContentDigest;

		private AnnotationWriter ActiveHandler;

		private TaskAwaiter<ConfigNode> SignerAwaiter;

		private PdfArray SignerInfo;

		private TaskAwaiter<PdfArray> ReferenceAwaiter;

		private int Index;

		private SignatureReference Signer;

		private TaskAwaiter<PdfObject> ValueAwaiter;

		private ConfigNode SignatureDictionary;

		private TaskAwaiter GenericAwaiter;

		void IAsyncStateMachine.MoveNext()
		{
			PdfDocument2 document = Owner;
			try
			{
				// Each await case stores its own number in State before suspending; -1 (not
				// started or running) maps to StepStart.
				int step = State < 0 ? StepStart : State;
				while (step != StepDone)
				{
					switch (step)
					{
					case StepStart:
					{
						ContentStart = 0;
						SignedBuffer = new ByteBuffer2();
						ScratchBuffer = new ByteBuffer2();
						RangeSize = 0L;
						step = StepDone;
						// Only the first field that is neither dirty nor form-filled is handled,
						// because every path through the body skips the field, throws or leaves
						// the loop. If every field is skipped, step stays StepDone and nothing is
						// written.
						for (int i = 0; i < document.signatureFields.Count; i++)
						{
							CurrentSignature = document.signatureFields[i];
							if (CurrentSignature.IsDirty || CurrentSignature.IsFormFilled)
							{
								// Clearing it keeps a skipped field from remaining in
								// CurrentSignature after the loop.
								CurrentSignature = null;
								continue;
							}
							if (CurrentSignature.GetHandler() == null)
							{
								throw new PdfException(891, "Security handler is not assigned.");
							}
							// Modes other than 0 and 1 bypass reference digest handling and go
							// straight to the byte range.
							if (CurrentSignature.SignatureMode != 1 && CurrentSignature.SignatureMode != 0)
							{
								step = StepByteRange;
								break;
							}
							TaskAwaiter<ConfigNode> nodeAwaiter = CurrentSignature.Dictionary.GetNodeAsync("V", false).GetAwaiter();
							SignerAwaiter = nodeAwaiter;
							// step is set to the await's case number even when the task already
							// completed, so the switch continues into case 0 synchronously.
							step = 0;
							if (!nodeAwaiter.IsCompleted)
							{
								State = 0;
								Builder.AwaitUnsafeOnCompleted(ref nodeAwaiter, ref this);
								return;
							}
							break;
						}
						break;
					}
					case 0:
					{
						TaskAwaiter<ConfigNode> nodeAwaiter = SignerAwaiter;
						SignerAwaiter = default(TaskAwaiter<ConfigNode>);
						State = -1;
						ConfigNode value = nodeAwaiter.GetResult();
						// Without a V entry there are no references to fill, so the byte range
						// comes next.
						if (value == null)
						{
							step = StepByteRange;
							break;
						}
						TaskAwaiter<PdfArray> referenceAwaiter = value.GetQuadAsync("Reference", false).GetAwaiter();
						ReferenceAwaiter = referenceAwaiter;
						step = 1;
						if (!referenceAwaiter.IsCompleted)
						{
							State = 1;
							Builder.AwaitUnsafeOnCompleted(ref referenceAwaiter, ref this);
							return;
						}
						break;
					}
					case 1:
					{
						TaskAwaiter<PdfArray> referenceAwaiter = ReferenceAwaiter;
						ReferenceAwaiter = default(TaskAwaiter<PdfArray>);
						State = -1;
						SignerInfo = referenceAwaiter.GetResult();
						// A missing Reference array, or one with other than one or two entries,
						// skips all reference handling.
						if (SignerInfo == null || (SignerInfo.GetCount() != 2 && SignerInfo.GetCount() != 1))
						{
							step = StepReferenceDone;
							break;
						}
						Index = 0;
						step = StepReferenceLoop;
						break;
					}
					case StepReferenceLoop:
					{
						if (Index >= SignerInfo.GetCount())
						{
							step = StepReferenceDone;
							break;
						}
						Signer = new SignatureReference();
						TaskAwaiter<PdfObject> itemAwaiter = SignerInfo.GetItemAsync(Index, true).GetAwaiter();
						ValueAwaiter = itemAwaiter;
						step = 2;
						if (!itemAwaiter.IsCompleted)
						{
							State = 2;
							Builder.AwaitUnsafeOnCompleted(ref itemAwaiter, ref this);
							return;
						}
						break;
					}
					case 2:
					{
						TaskAwaiter<PdfObject> itemAwaiter = ValueAwaiter;
						ValueAwaiter = default(TaskAwaiter<PdfObject>);
						State = -1;
						PdfObject item = itemAwaiter.GetResult();
						// Entries that IsType does not report as type 4 are skipped; only type 4
						// entries are cast to ConfigNode.
						if (!PdfObject.IsType(item, 4))
						{
							step = StepNextReference;
							break;
						}
						SignatureDictionary = (ConfigNode)item;
						TaskAwaiter parseAwaiter = Signer.ParseReferenceAsync(SignatureDictionary).GetAwaiter();
						GenericAwaiter = parseAwaiter;
						step = 3;
						if (!parseAwaiter.IsCompleted)
						{
							State = 3;
							Builder.AwaitUnsafeOnCompleted(ref parseAwaiter, ref this);
							return;
						}
						break;
					}
					case 3:
					{
						TaskAwaiter parseAwaiter = GenericAwaiter;
						GenericAwaiter = default(TaskAwaiter);
						State = -1;
						parseAwaiter.GetResult();
						// A DocMDP reference on an encrypted field or a FieldMDP reference on a
						// certified field runs no transform. Instead SignedBuffer is cleared and
						// resized to 170, and TransformBytesAsync is not called.
						if ((Signer.TransformKind == TransformMethod.tmDocMDP && CurrentSignature.IsEncrypted) || (Signer.TransformKind == TransformMethod.tmFieldMDP && CurrentSignature.IsCertified))
						{
							SignedBuffer.Clear();
							SignedBuffer.Resize(170);
							step = StepApplyDigest;
							break;
						}
						TaskAwaiter transformAwaiter = CurrentSignature.GetHandler().TransformBytesAsync(Signer, SignedBuffer).GetAwaiter();
						GenericAwaiter = transformAwaiter;
						step = 4;
						if (!transformAwaiter.IsCompleted)
						{
							State = 4;
							Builder.AwaitUnsafeOnCompleted(ref transformAwaiter, ref this);
							return;
						}
						break;
					}
					case 4:
					{
						TaskAwaiter transformAwaiter = GenericAwaiter;
						GenericAwaiter = default(TaskAwaiter);
						State = -1;
						transformAwaiter.GetResult();
						step = StepApplyDigest;
						break;
					}
					case StepApplyDigest:
					{
						// Reset so that DigestLocation records 0 as the offset when no DigestValue
						// exists.
						RangeSize = 0L;
						TaskAwaiter<PdfObject> valueAwaiter = SignatureDictionary.FindValueAsync("DigestValue").GetAwaiter();
						ValueAwaiter = valueAwaiter;
						step = 5;
						if (!valueAwaiter.IsCompleted)
						{
							State = 5;
							Builder.AwaitUnsafeOnCompleted(ref valueAwaiter, ref this);
							return;
						}
						break;
					}
					case 5:
					{
						TaskAwaiter<PdfObject> valueAwaiter = ValueAwaiter;
						ValueAwaiter = default(TaskAwaiter<PdfObject>);
						State = -1;
						PdfObject digestValue = valueAwaiter.GetResult();
						if (digestValue != null)
						{
							// The encoded digest is padded with spaces to the size the existing
							// DigestValue object occupies, so it overwrites that object in place
							// without shifting later bytes.
							ScratchBuffer.SetBytes(PdfString.EncodeBytes(SignedBuffer.ToArray(), 1));
							ContentStart = ScratchBuffer.GetCount();
							PdfDocument2.WriteRepeatedChar(ScratchBuffer, (int)(digestValue.GetSize() - ScratchBuffer.GetCount()), ' ');
							// The absolute offset is the object's position plus every ancestor's
							// position; 10 inside a parent at 200 inside one at 5000 gives 5210.
							RangeSize = digestValue.position;
							for (; digestValue.parent != null; digestValue = digestValue.parent)
							{
								RangeSize += digestValue.parent.position;
							}
							PdfDocument2.WriteBytesAt(Output, RangeSize, ScratchBuffer.ToArray());
						}
						TaskAwaiter<PdfObject> locationAwaiter = SignatureDictionary.FindValueAsync("DigestLocation").GetAwaiter();
						ValueAwaiter = locationAwaiter;
						step = 6;
						if (!locationAwaiter.IsCompleted)
						{
							State = 6;
							Builder.AwaitUnsafeOnCompleted(ref locationAwaiter, ref this);
							return;
						}
						break;
					}
					case 6:
					{
						TaskAwaiter<PdfObject> locationAwaiter = ValueAwaiter;
						ValueAwaiter = default(TaskAwaiter<PdfObject>);
						State = -1;
						PdfObject digestLocation = locationAwaiter.GetResult();
						if (digestLocation != null)
						{
							long position = digestLocation.position;
							long size = digestLocation.GetSize();
							for (; digestLocation.parent != null; digestLocation = digestLocation.parent)
							{
								position += digestLocation.parent.position;
							}
							// Writes "[offset length]", for example "[5210 42]" after a 42 byte
							// digest. It is space-padded to the size of the existing
							// DigestLocation value and written over it.
							ScratchBuffer.Clear();
							ScratchBuffer.AppendChar('[');
							ScratchBuffer.AppendInt((int)RangeSize);
							ScratchBuffer.AppendChar(' ');
							ScratchBuffer.AppendInt(ContentStart);
							ScratchBuffer.AppendChar(']');
							PdfDocument2.WriteRepeatedChar(ScratchBuffer, (int)(size - ScratchBuffer.GetCount()), ' ');
							PdfDocument2.WriteBytesAt(Output, position, ScratchBuffer.ToArray());
						}
						SignatureDictionary = null;
						step = StepNextReference;
						break;
					}
					// Moves to the next Reference entry; Signer is rebuilt for each entry.
					case StepNextReference:
						Signer = null;
						Index++;
						step = StepReferenceLoop;
						break;
					case StepReferenceDone:
						SignerInfo = null;
						step = StepByteRange;
						break;
					case StepByteRange:
					{
						// Unlike the digest slots, only the object, its parent and its grandparent
						// positions are summed here and for the Appearance slot.
						RangeSize = CurrentSignature.Contents.position;
						SignatureLength = CurrentSignature.Contents.size;
						if (CurrentSignature.Contents.parent != null)
						{
							RangeSize += CurrentSignature.Contents.parent.position;
							if (CurrentSignature.Contents.parent.parent != null)
							{
								RangeSize += CurrentSignature.Contents.parent.parent.position;
							}
						}
						SecondRangeSize = CurrentSignature.Appearance.position;
						SecondRangeLength = CurrentSignature.Appearance.size;
						// Checked before the byte range or signature is written, so a slot of the
						// wrong size stops the pass before either write.
						if (SecondRangeLength != 46)
						{
							throw new PdfException(856, "Cannot insert signature information. Invalid byte range length.");
						}
						if (CurrentSignature.Appearance.parent != null)
						{
							SecondRangeSize += CurrentSignature.Appearance.parent.position;
							if (CurrentSignature.Appearance.parent.parent != null)
							{
								SecondRangeSize += CurrentSignature.Appearance.parent.parent.position;
							}
						}
						// Contents at 1000 spanning 16386 bytes in a 30000 byte output gives [0
						// 1000 17386 12614]; the two ranges cover everything except the Contents
						// window.
						FirstOffset = 0L;
						SecondOffset = RangeSize;
						SignatureOffset = RangeSize + SignatureLength;
						TailOffset = Output.GetLength() - SignatureOffset;
						ScratchBuffer.Clear();
						// The array is built as a PDF object and serialized into ScratchBuffer
						// rather than formatted by hand.
						ContentDigest = new PdfArray(document.Document);
						ContentDigest.ClearStreamData();
						TaskAwaiter addAwaiter = ContentDigest.AddNumberAsync(FirstOffset, true).GetAwaiter();
						GenericAwaiter = addAwaiter;
						step = 7;
						if (!addAwaiter.IsCompleted)
						{
							State = 7;
							Builder.AwaitUnsafeOnCompleted(ref addAwaiter, ref this);
							return;
						}
						break;
					}
					case 7:
					{
						TaskAwaiter addAwaiter = GenericAwaiter;
						GenericAwaiter = default(TaskAwaiter);
						State = -1;
						addAwaiter.GetResult();
						addAwaiter = ContentDigest.AddNumberAsync(SecondOffset, true).GetAwaiter();
						GenericAwaiter = addAwaiter;
						step = 8;
						if (!addAwaiter.IsCompleted)
						{
							State = 8;
							Builder.AwaitUnsafeOnCompleted(ref addAwaiter, ref this);
							return;
						}
						break;
					}
					case 8:
					{
						TaskAwaiter addAwaiter = GenericAwaiter;
						GenericAwaiter = default(TaskAwaiter);
						State = -1;
						addAwaiter.GetResult();
						addAwaiter = ContentDigest.AddNumberAsync(SignatureOffset, true).GetAwaiter();
						GenericAwaiter = addAwaiter;
						step = 9;
						if (!addAwaiter.IsCompleted)
						{
							State = 9;
							Builder.AwaitUnsafeOnCompleted(ref addAwaiter, ref this);
							return;
						}
						break;
					}
					case 9:
					{
						TaskAwaiter addAwaiter = GenericAwaiter;
						GenericAwaiter = default(TaskAwaiter);
						State = -1;
						addAwaiter.GetResult();
						addAwaiter = ContentDigest.AddNumberAsync(TailOffset, true).GetAwaiter();
						GenericAwaiter = addAwaiter;
						step = 10;
						if (!addAwaiter.IsCompleted)
						{
							State = 10;
							Builder.AwaitUnsafeOnCompleted(ref addAwaiter, ref this);
							return;
						}
						break;
					}
					case 10:
					{
						TaskAwaiter addAwaiter = GenericAwaiter;
						GenericAwaiter = default(TaskAwaiter);
						State = -1;
						addAwaiter.GetResult();
						TaskAwaiter finishAwaiter = ContentDigest.FinishAsync(true).GetAwaiter();
						GenericAwaiter = finishAwaiter;
						step = 11;
						if (!finishAwaiter.IsCompleted)
						{
							State = 11;
							Builder.AwaitUnsafeOnCompleted(ref finishAwaiter, ref this);
							return;
						}
						break;
					}
					case 11:
					{
						TaskAwaiter finishAwaiter = GenericAwaiter;
						GenericAwaiter = default(TaskAwaiter);
						State = -1;
						finishAwaiter.GetResult();
						TaskAwaiter writeAwaiter = ContentDigest.WriteContentAsync(ScratchBuffer).GetAwaiter();
						GenericAwaiter = writeAwaiter;
						step = 12;
						if (!writeAwaiter.IsCompleted)
						{
							State = 12;
							Builder.AwaitUnsafeOnCompleted(ref writeAwaiter, ref this);
							return;
						}
						break;
					}
					case 12:
					{
						TaskAwaiter writeAwaiter = GenericAwaiter;
						GenericAwaiter = default(TaskAwaiter);
						State = -1;
						writeAwaiter.GetResult();
						// Padding with spaces to 46 bytes lets the array overwrite the reserved
						// slot exactly. It is written before the ranges are read, so the bytes
						// passed to the handler include the final array.
						PdfDocument2.WriteRepeatedChar(ScratchBuffer, (int)(SecondRangeLength - ScratchBuffer.GetCount()), ' ');
						PdfDocument2.WriteBytesAt(Output, SecondRangeSize, ScratchBuffer.ToArray());
						ActiveHandler = CurrentSignature.GetHandler();
						step = StepCopyRanges;
						break;
					}
					// The three steps share one try, so a CryptographicException from either copy,
					// on first run or after resuming, surfaces as PdfException 838.
					case StepCopyRanges:
					case 13:
					case 14:
						try
						{
							if (step == StepCopyRanges)
							{
								// The handler is notified and reset before any bytes are fed, so
								// each field starts it from a fresh state.
								ActiveHandler.OnContentClose(document.Document);
								ActiveHandler.ResetState();
								// Passes the first range's start (0) and length (the Contents
								// offset) along with the handler.
								TaskAwaiter copyAwaiter = document.CopyRangeAsync(Output, ActiveHandler, FirstOffset, SecondOffset).GetAwaiter();
								GenericAwaiter = copyAwaiter;
								step = 13;
								if (!copyAwaiter.IsCompleted)
								{
									State = 13;
									Builder.AwaitUnsafeOnCompleted(ref copyAwaiter, ref this);
									return;
								}
							}
							else if (step == 13)
							{
								TaskAwaiter copyAwaiter = GenericAwaiter;
								GenericAwaiter = default(TaskAwaiter);
								State = -1;
								copyAwaiter.GetResult();
								// Then passes the second range, from just past the Contents window
								// for TailOffset bytes; the window itself is never passed.
								TaskAwaiter tailAwaiter = document.CopyRangeAsync(Output, ActiveHandler, SignatureOffset, TailOffset).GetAwaiter();
								GenericAwaiter = tailAwaiter;
								step = 14;
								if (!tailAwaiter.IsCompleted)
								{
									State = 14;
									Builder.AwaitUnsafeOnCompleted(ref tailAwaiter, ref this);
									return;
								}
							}
							else
							{
								TaskAwaiter tailAwaiter = GenericAwaiter;
								GenericAwaiter = default(TaskAwaiter);
								State = -1;
								tailAwaiter.GetResult();
								ActiveHandler.OnBufferWritten(SignedBuffer);
								step = StepProcess;
							}
						}
						catch (CryptographicException ex)
						{
							throw new PdfException(838, PdfException.FormatMessage(ex));
						}
						break;
					case StepProcess:
					{
						// The handler gets an array copy of SignedBuffer and ScratchBuffer; case
						// 15 then takes ScratchBuffer's content as the result.
						TaskAwaiter processAwaiter = ActiveHandler.ProcessBytesAsync(SignedBuffer.ToArray(), ScratchBuffer).GetAwaiter();
						GenericAwaiter = processAwaiter;
						step = 15;
						if (!processAwaiter.IsCompleted)
						{
							State = 15;
							Builder.AwaitUnsafeOnCompleted(ref processAwaiter, ref this);
							return;
						}
						break;
					}
					case 15:
					{
						TaskAwaiter processAwaiter = GenericAwaiter;
						GenericAwaiter = default(TaskAwaiter);
						State = -1;
						processAwaiter.GetResult();
						SignedBuffer.CopyFrom(ScratchBuffer);
						// ScratchBuffer is reused to hold the decoded current Contents, whose byte
						// count defines the window size.
						ScratchBuffer.SetBytes(CurrentSignature.Contents.DecodeValue());
						int windowLength = ScratchBuffer.GetCount();
						// A result longer than the window cannot be written in place. A shorter
						// one is padded with zero bytes; 6000 bytes in an 8192 byte window gets
						// 2192 zeros.
						if (windowLength < SignedBuffer.GetCount())
						{
							throw new PdfException(865, "Signature is too large to fit in the allocated window. Please consider extending the window by assigning the number of bytes to add to the ExtraSpace config before closing the document.");
						}
						if (windowLength > SignedBuffer.GetCount())
						{
							PdfDocument2.WriteRepeatedChar(SignedBuffer, windowLength - SignedBuffer.GetCount(), '\0');
						}
						byte[] array = PdfString.EncodeBytes(SignedBuffer.ToArray(), 1);
						// After encoding, the length must equal the original Contents size
						// exactly, so the write at RangeSize replaces those bytes one for one
						// without moving the byte ranges.
						if (array.Length != SignatureLength)
						{
							throw new PdfException(816, "Cannot insert signature information. Invalid signature length.");
						}
						PdfDocument2.WriteBytesAt(Output, RangeSize, array);
						ActiveHandler.ClearProcessedCache(CurrentSignature.Contents.parent);
						step = StepDone;
						break;
					}
					}
				}
			}
			catch (Exception exception)
			{
				// On failure as on success, both buffers are dropped and State becomes -2 before
				// the task completes.
				State = -2;
				SignedBuffer = null;
				ScratchBuffer = null;
				Builder.SetException(exception);
				return;
			}
			State = -2;
			SignedBuffer = null;
			ScratchBuffer = null;
			Builder.SetResult();
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			Builder.SetStateMachine(stateMachine);
		}
	}

	/// <summary>
	/// Removes encryption after checking that the document is encrypted, unsigned and has a
	/// security handler. It awaits ExportFieldsAsync, passing true as the second argument only in
	/// mode 1, then BuildObjectsAsync unless DecryptionMode is 3. Finally it clears Encrypted, sets
	/// Opened and takes revision from the root's count.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	private struct RemoveEncryptionStateMachine : IAsyncStateMachine
	{
		public int State;
		public AsyncTaskMethodBuilder Builder;
		public PdfDocument2 Document;
		private TaskAwaiter Awaiter;
		void IAsyncStateMachine.MoveNext()
		{
			int num = State;
			PdfDocument2 document = Document;
			try
			{
				PdfArray root;
				TaskAwaiter awaiter;
				// State 2 is the await after the export; it jumps straight to the final updates.
				if (num != 2)
				{
					bool modeOne;
					if (num == 0 || num == 1)
					{
						// States 0 and 1 both resume the export await, and which of them was used
						// records whether mode 1 was chosen, so no field is needed for that.
						modeOne = num == 0;
						awaiter = Awaiter;
						Awaiter = default(TaskAwaiter);
						State = -1;
					}
					else
					{
						// These checks run only on first entry and throw before anything is
						// changed.
						if (!document.Encrypted)
						{
							throw new PdfException(860, "The document is not encrypted.");
						}
						if (document.Signed)
						{
							throw new PdfException(864, "Cannot modify document after signature update.");
						}
						if (document.currentSignature == null)
						{
							throw new PdfException(891, "Security handler not found.");
						}
						// SetOwner runs before the export, and for modes other than 1 it runs
						// again after the export finishes.
						document.Document.SetOwner(document);
						modeOne = document.DecryptionMode == 1;
						if (modeOne)
						{
							awaiter = document.ExportFieldsAsync(true, true, 0, false, null, true).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								State = 0;
								Awaiter = awaiter;
								Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
								return;
							}
						}
						else
						{
							awaiter = document.ExportFieldsAsync(true, false, 0, false, null, true).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								State = 1;
								Awaiter = awaiter;
								Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
								return;
							}
						}
					}
					awaiter.GetResult();
					if (!modeOne)
					{
						document.Document.SetOwner(document);
					}
					// DecryptionMode is read again here, after the export has completed.
					if (document.DecryptionMode != 3)
					{
						awaiter = document.BuildObjectsAsync().GetAwaiter();
						if (!awaiter.IsCompleted)
						{
							State = 2;
							Awaiter = awaiter;
							Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
							return;
						}
						awaiter.GetResult();
					}
				}
				else
				{
					awaiter = Awaiter;
					Awaiter = default(TaskAwaiter);
					State = -1;
					awaiter.GetResult();
				}
				document.Encrypted = false;
				document.Opened = true;
				root = document.GetDocumentRoot();
				document.revision = root.GetCount();
			}
			catch (Exception exception)
			{
				State = -2;
				Builder.SetException(exception);
				return;
			}
			State = -2;
			Builder.SetResult();
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			Builder.SetStateMachine(stateMachine);
		}
	}

	/// <summary>
	/// Returns a bool. It is false unless HasObjectNumber(currentSignature, 1) holds; otherwise
	/// currentSignature is treated as a StandardSecurityHandler and IsUserPasswordAsync is awaited.
	/// A false answer gives false, and a true answer gives the result of an Equals comparison on
	/// GetUserPassword().
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	private struct EncryptionCheckStateMachine : IAsyncStateMachine
	{
		public int State;
		public AsyncTaskMethodBuilder<bool> Builder;
		public PdfDocument2 Document;
		private StandardSecurityHandler Handler;
		private TaskAwaiter<bool> Awaiter;
		void IAsyncStateMachine.MoveNext()
		{
			int num = State;
			PdfDocument2 document = Document;
			bool result;
			try
			{
				// On resumption (State 0) the check is not repeated; it already passed before
				// suspending.
				if (num != 0 && !AnnotationWriter.HasObjectNumber(document.currentSignature, 1))
				{
					result = false;
				}
				else
				{
					TaskAwaiter<bool> awaiter;
					if (num != 0)
					{
						// The cast throws if currentSignature is not a StandardSecurityHandler,
						// and the catch then faults the task with that exception.
						Handler = (StandardSecurityHandler)document.currentSignature;
						awaiter = Handler.IsUserPasswordAsync().GetAwaiter();
						if (!awaiter.IsCompleted)
						{
							State = 0;
							Awaiter = awaiter;
							Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
							return;
						}
					}
					else
					{
						awaiter = Awaiter;
						Awaiter = default(TaskAwaiter<bool>);
						State = -1;
					}
					if (awaiter.GetResult())
					{
						result = Handler.GetUserPassword().Equals("");
					}
					else
					{
						// Handler is cleared on the false path; on the true path it keeps the
						// handler.
						Handler = null;
						result = false;
					}
				}
			}
			catch (Exception exception)
			{
				State = -2;
				Builder.SetException(exception);
				return;
			}
			State = -2;
			Builder.SetResult(result);
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			Builder.SetStateMachine(stateMachine);
		}
	}

	[StructLayout(LayoutKind.Auto)]
	private partial struct PendingOperationState : IAsyncStateMachine
	{
		public int State;

		public AsyncTaskMethodBuilder Builder;

		public PdfDocument2 Document;

		public LineReader Context;

		public bool Flag;

		/// <summary>
		/// Awaiter and BoolAwaiter hold a pending untyped or bool-result await across a suspension.
		/// </summary>
		private TaskAwaiter Awaiter;

		private TaskAwaiter<bool> BoolAwaiter;
	}
}

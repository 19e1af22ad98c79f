/*
 * Nested async state machines for PdfDocument that scan a LineReader for file structure and check
 * cross-reference entries against the objects they point to. Each struct keeps its position in
 * State: any negative value starts fresh, -2 marks the task as finished, and other values name the
 * step to resume at. When an await does not complete at once, the pending awaiter goes into a
 * field and the struct hands itself to its Builder, which calls MoveNext again later. The machines
 * move the shared reader's position. Only the cross-reference check puts it back; the two searches
 * leave it wherever their last read stopped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PdfSigning {
	internal partial class PdfDocument : DocumentBase {

		private partial struct LongResultStateMachine : IAsyncStateMachine {
			/// <summary>
			/// Forwards to the builder so it can link to the boxed copy of this struct that resumes
			/// after an await.
			/// </summary>
			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) {
				this.Builder.SetStateMachine(stateMachine);
			}
		}

		/// <summary>
		/// Reads forward from Start + Offset one byte per AdvanceAsync, matching the nine-byte
		/// Pattern. On a full match it works out EndOffset and returns it only if the next regular
		/// token is endobj; otherwise it keeps scanning. It returns -1 when the byte budget or the
		/// file runs out.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct EndStreamSearchStateMachine : IAsyncStateMachine {
			public int State;
			public AsyncTaskMethodBuilder<long> Builder;
			/// <summary>
			/// Offset is measured from Start. Negative values become 0, and the scan budget is
			/// Length - Offset bytes.
			/// </summary>
			public long Offset;
			/// <summary>Amount of bytes to Search</summary>
			public long Length;
			public long Start;
			public LineReader Source;
			public PdfDocument Owner;
			private byte[] Pattern;
			private int PatternLength;
			private ByteBuffer2 Buffer;
			private long StreamEnd;
			private int MatchCount;
			/// <summary>
			/// Index counts the bytes consumed so far and is checked against the budget at
			/// LoopHead.
			/// </summary>
			private int Index;
			private TaskAwaiter Awaiter;
			/// <summary>
			/// EndOffset is the match start relative to Start, reduced by any CR/LF that comes just
			/// before the match.
			/// </summary>
			private long EndOffset;

			void IAsyncStateMachine.MoveNext() {
				const int LoopHead = 6;
				const int TrimEnd = 7;
				const int Finished = 8;
				// Stays -1 unless endobj confirms a match, so every early exit reports "not
				// found".
				long result = -1L;
				try {
					int step;
					if (this.State >= 0) {
						// Clearing the saved awaiter before GetResult releases it. GetResult also
						// rethrows a failed read into the catch below.
						TaskAwaiter pending = this.Awaiter;
						this.Awaiter = default(TaskAwaiter);
						step = this.State;
						this.State = -1;
						pending.GetResult();
					} else {
						this.Pattern = new byte[] {
							101,
							110,
							100,
							115,
							116,
							114,
							101,
							97,
							109 };
						this.PatternLength = 9;
						this.Buffer = new ByteBuffer2();
						if (this.Offset < 0) {
							this.Offset = 0;
						}
						// A negative Length, or one that runs past the end of the source, is cut
						// to the bytes left after Start.
						if (
							this.Length < 0 ||
							this.Start + this.Length > this.Source.GetLength()) {
							this.Length = this.Source.GetLength() - this.Start;
						}
						this.Source.SetPosition(this.Start + this.Offset);
						this.MatchCount = 0;
						this.Index = 0;
						step = LoopHead;
					}
					while (step != Finished) {
						TaskAwaiter awaiter = default(TaskAwaiter);
						int resumeAt = Finished;
						switch (step) {
							case LoopHead:
								// With Length 100 and Offset 10, Index runs from 0 to 90, so up to
								// 91 bytes are read before the search gives up.
								if (this.Index > this.Length - this.Offset) {
									result = -1L;
									step = Finished;
									continue;
								}
								awaiter = this.Source.AdvanceAsync().GetAwaiter();
								resumeAt = 0;
								break;
							case 0:
								if (this.Source.IsEndOfFile()) {
									result = -1L;
									step = Finished;
									continue;
								}
								// On a broken partial match the count resets. The same byte is
								// then tried as the first pattern byte, so a new match can begin
								// on it.
								if (this.MatchCount > 0 && this.Source.CurrentByte != this.Pattern[this.MatchCount]) {
									this.MatchCount = 0;
								}
								if (this.Source.CurrentByte != this.Pattern[this.MatchCount]) {
									this.Index++;
									step = LoopHead;
									continue;
								}
								this.MatchCount++;
								if (this.MatchCount != this.PatternLength) {
									this.Index++;
									step = LoopHead;
									continue;
								}
								// After a full match the position is just past the pattern. With
								// Start 100 and position 150, EndOffset = 150 - 100 - 9 = 41.
								this.EndOffset = this.Source.GetPosition() - this.Start - this.MatchCount;
								this.StreamEnd = this.Source.GetPosition();
								// Seeks so the next advance reads the byte just before the
								// pattern's first byte. A 10 there (line feed) is left out of the
								// offset.
								this.Source.SetPosition(this.StreamEnd - this.PatternLength - 1);
								awaiter = this.Source.AdvanceAsync().GetAwaiter();
								resumeAt = 1;
								break;
							case 1:
								if (this.Source.IsEndOfFile() ||
									this.Source.GetCurrentByte() != 10) {
									step = TrimEnd;
									continue;
								}
								this.EndOffset--;
								// A 13 (carriage return) one byte earlier is also left out, so a
								// CR LF pair lowers EndOffset by 2.
								this.Source.SetPosition(this.StreamEnd - this.PatternLength - 2);
								awaiter = this.Source.AdvanceAsync().GetAwaiter();
								resumeAt = 2;
								break;
							case 2:
								if (!this.Source.IsEndOfFile() &&
									this.Source.GetCurrentByte() == 13) {
									this.EndOffset--;
								}
								step = TrimEnd;
								continue;
							case TrimEnd:
								// Clamping stops the line-break trimming from pushing the offset
								// below Start.
								if (this.EndOffset < 0) {
									this.EndOffset = 0;
								}
								this.Source.SetPosition(this.StreamEnd);
								awaiter = this.Source.AdvanceAsync().GetAwaiter();
								resumeAt = 3;
								break;
							case 3:
								if (this.Source.IsEndOfFile()) {
									result = -1L;
									step = Finished;
									continue;
								}
								// Whatever this first copy gathers is thrown away by the Clear
								// below. Only the run from CopyRegularRunAsync is compared with
								// endobj.
								awaiter = this.Owner.CopyDelimitedRunAsync(
									this.Source,
									false,
									false,
									this.Buffer).GetAwaiter();
								resumeAt = 4;
								break;
							case 4:
								this.Buffer.Clear();
								awaiter = this.Owner.CopyRegularRunAsync(
									this.Source,
									true,
									false,
									this.Buffer).GetAwaiter();
								resumeAt = 5;
								break;
							case 5:
								if (this.Buffer.Matches("endobj")) {
									result = this.EndOffset;
									step = Finished;
									continue;
								}
								// A match without endobj after it is rejected. Scanning goes on
								// from where the token read left the reader, with the match count
								// reset.
								this.MatchCount = 0;
								this.Index++;
								step = LoopHead;
								continue;
						}
						// A completed awaiter goes straight on in this loop. Only a pending one
						// stores its resume step and returns control to the builder.
						if (!awaiter.IsCompleted) {
							this.State = resumeAt;
							this.Awaiter = awaiter;
							this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, EndStreamSearchStateMachine>(
								ref awaiter,
								ref this);
							return;
						}
						awaiter.GetResult();
						step = resumeAt;
					}
				} catch (Exception ex) {
					// Both exits drop the pattern and buffer before completing the task.
					this.State = -2;
					this.Pattern = null;
					this.Buffer = null;
					this.Builder.SetException(ex);
					return;
				}
				this.State = -2;
				this.Pattern = null;
				this.Buffer = null;
				this.Builder.SetResult(result);
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) {
				this.Builder.SetStateMachine(stateMachine);
			}
		}

		/// <summary>
		/// Finds the first "%PDF" within the first MaxLength bytes by reading fixed-size chunks
		/// from offset 0. It returns the absolute offset, or -1 if none is found.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct FindHeaderState : IAsyncStateMachine {
			public int State;
			public AsyncTaskMethodBuilder<long> Builder;
			public LineReader Source;
			public long MaxLength;
			/// <summary>The number of bytes to read from the stream</summary>
			private long ScanLength;
			private int ChunkSize;
			private long ChunkOffset;
			private byte[] Chunk;
			private byte[] HeaderBytes;
			private TaskAwaiter Awaiter;

			void IAsyncStateMachine.MoveNext() {
				long result = -1L;
				try {
					// State 0 is the only resume point: a chunk read that did not finish at once.
					bool resuming = this.State == 0;
					bool scanning = true;
					if (!resuming) {
						this.ScanLength = Math.Min(
							this.Source.GetLength(),
							this.MaxLength);
						// Sources or limits shorter than 64 bytes skip scanning and return -1.
						if (this.ScanLength < 64) {
							scanning = false;
						} else {
							if (this.ScanLength > 1024) {
								this.ChunkSize = 1024;
							} else {
								this.ChunkSize = (int)this.ScanLength;
							}
							this.ChunkOffset = 0;
							this.Chunk = new byte[this.ChunkSize];
							this.HeaderBytes = StringUtil.ToBytes("%PDF");
						}
					}
					while (scanning) {
						TaskAwaiter awaiter;
						if (resuming) {
							awaiter = this.Awaiter;
							this.Awaiter = default(TaskAwaiter);
							this.State = -1;
							resuming = false;
						} else {
							// Only whole chunks are read. With ScanLength 3000, chunks at 0 and
							// 1020 are read, and the loop stops at 2040 because 2040 + 1024
							// exceeds 3000.
							if (this.ChunkOffset + this.ChunkSize > this.ScanLength) {
								break;
							}
							this.Source.SetPosition(this.ChunkOffset);
							awaiter = PdfUtil.ReadExactlyAsync(
								this.Source,
								this.ChunkSize,
								this.Chunk).GetAwaiter();
							if (!awaiter.IsCompleted) {
								this.State = 0;
								this.Awaiter = awaiter;
								this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, FindHeaderState>(
									ref awaiter,
									ref this);
								return;
							}
						}
						awaiter.GetResult();
						int found = PdfUtil.IndexOfBytes(
							this.Chunk,
							this.HeaderBytes);
						if (found >= 0) {
							result = this.ChunkOffset + found;
							break;
						}
						// Stepping ChunkSize - 4 makes neighbouring chunks overlap by four bytes.
						// A marker split across a chunk edge then appears whole in the next chunk.
						this.ChunkOffset += this.ChunkSize - 4;
					}
				} catch (Exception ex) {
					this.State = -2;
					this.Chunk = null;
					this.HeaderBytes = null;
					this.Builder.SetException(ex);
					return;
				}
				this.State = -2;
				this.Chunk = null;
				this.HeaderBytes = null;
				this.Builder.SetResult(result);
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) {
				this.Builder.SetStateMachine(stateMachine);
			}
		}

		/// <summary>
		/// Checks cross-reference entries that share a file offset with another entry. It reads the
		/// two numbers at that offset and removes the stored object for any entry whose number and
		/// generation differ from them.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct CrossRefLoadStateMachine : IAsyncStateMachine {
			public int State;
			public AsyncTaskMethodBuilder Builder;
			public PdfDocument Owner;
			public LineReader Source;
			private IList<XrefEntry> Entries;
			private int EntryCount;
			private long EntryOffset;
			private long SavedPosition;
			private long ExpectedOffset;
			private long LastOffset;
			private long LastExpectedOffset;
			private long LastGeneration;
			private int EntryIndex;
			private XrefEntry Entry;
			private TaskAwaiter<PdfObject> ObjectAwaiter;
			private TaskAwaiter ValidationAwaiter;

			void IAsyncStateMachine.MoveNext() {
				const int EntryDone = 2;
				const int LoopHead = 3;
				const int Compare = 4;
				const int Finished = 5;
				try {
					PdfObject parsed = null;
					long generation = 0L;
					int step;
					if (this.State == 0 || this.State == 1) {
						TaskAwaiter<PdfObject> pendingObject = this.ObjectAwaiter;
						this.ObjectAwaiter = default(TaskAwaiter<PdfObject>);
						step = this.State;
						this.State = -1;
						parsed = pendingObject.GetResult();
					} else if (this.State == EntryDone) {
						TaskAwaiter pendingRemoval = this.ValidationAwaiter;
						this.ValidationAwaiter = default(TaskAwaiter);
						step = EntryDone;
						this.State = -1;
						pendingRemoval.GetResult();
					} else {
						// Entries stored inside object streams are left out. Only entries with a
						// direct file offset are sorted and checked.
						this.Entries = new List<XrefEntry>();
						this.EntryCount = this.Owner.Xref.GetCount();
						for (int i = 0; i < this.EntryCount; i++) {
							XrefEntry xrefEntry = this.Owner.Xref.GetEntry(i);
							if (!xrefEntry.IsInObjectStream()) {
								this.Entries.Add(xrefEntry);
							}
						}
						// Sorting puts entries with equal offsets next to each other, so checking
						// the two neighbours is enough to find shared offsets.
						XrefTable.SortByOffset(this.Entries);
						this.EntryOffset = 0;
						this.SavedPosition = 0;
						this.ExpectedOffset = 0;
						generation = 0;
						this.LastOffset = -1;
						this.LastExpectedOffset = 0;
						this.LastGeneration = 0;
						this.EntryCount = this.Entries.Count;
						this.EntryIndex = 0;
						step = LoopHead;
					}
					while (step != Finished) {
						TaskAwaiter<PdfObject> objectAwaiter = default(TaskAwaiter<PdfObject>);
						TaskAwaiter removeAwaiter = default(TaskAwaiter);
						int resumeAt = Finished;
						switch (step) {
							case LoopHead:
								if (this.EntryIndex >= this.EntryCount) {
									step = Finished;
									continue;
								}
								this.Entry = this.Entries[this.EntryIndex];
								this.EntryOffset = this.Entry.GetOffset();
								// Offsets of zero or less, and those at or past the end of the
								// source, are skipped without parsing.
								if (this.EntryOffset <= 0 || this.EntryOffset >= this.Source.GetLength()) {
									this.EntryIndex++;
									continue;
								}
								parsed = null;
								// An offset shared with neither neighbour needs no check, and the
								// entry is accepted as is.
								if (
									(this.EntryIndex <= 0 ||
									this.EntryOffset != this.Entries[this.EntryIndex - 1].GetOffset()) &&
									(this.EntryIndex >= this.EntryCount - 1 ||
									this.EntryOffset != this.Entries[this.EntryIndex + 1].GetOffset())) {
									step = EntryDone;
									continue;
								}
								// A second entry at the offset just parsed reuses the cached
								// numbers instead of reading again. LastOffset starts at -1, so
								// the first entry never hits the cache.
								if (this.EntryOffset == this.LastOffset) {
									this.ExpectedOffset = this.LastExpectedOffset;
									generation = this.LastGeneration;
									step = Compare;
									continue;
								}
								// The reader position is saved and restored after the two parses,
								// so the check leaves the shared reader where it was.
								this.SavedPosition = this.Source.GetPosition();
								this.Source.SetPosition(this.EntryOffset);
								objectAwaiter = this.Owner.ParseObjectAsync(this.Source).GetAwaiter();
								resumeAt = 0;
								break;
							case 0:
								// Both parsed values must be valid numeric objects of type 11.
								// Anything else fails the whole task with error 1005.
								if (!PdfObject.IsType(parsed, 11) || !((NumericField)parsed).IsValidNumber()) {
									throw new PdfException(
										1005,
										"Indirect object expected.");
								}
								// ExpectedOffset takes the first parsed number, which Compare
								// checks against the entry's object number.
								this.ExpectedOffset = ((NumericField)parsed).AsInt();
								objectAwaiter = this.Owner.ParseObjectAsync(this.Source).GetAwaiter();
								resumeAt = 1;
								break;
							case 1:
								if (!PdfObject.IsType(parsed, 11) || !((NumericField)parsed).IsValidNumber()) {
									throw new PdfException(
										1005,
										"Indirect object expected.");
								}
								generation = ((NumericField)parsed).AsInt();
								this.Source.SetPosition(this.SavedPosition);
								this.LastOffset = this.EntryOffset;
								this.LastExpectedOffset = this.ExpectedOffset;
								this.LastGeneration = generation;
								step = Compare;
								continue;
							case Compare:
								int objectNumber = this.Entry.GetObjectNumber();
								int objectGeneration = this.Entry.GetGeneration();
								// An entry that agrees with the numbers found at its offset is
								// kept. Otherwise the object it names is looked up and, if
								// present, removed from ObjectStore.
								if (this.ExpectedOffset == objectNumber && generation == objectGeneration) {
									step = EntryDone;
									continue;
								}
								parsed = this.Owner.GetObject(objectNumber, objectGeneration);
								if (parsed == null) {
									step = EntryDone;
									continue;
								}
								removeAwaiter = this.Owner.ObjectStore.RemoveAsync(parsed).GetAwaiter();
								resumeAt = EntryDone;
								break;
							case EntryDone:
								this.Entry = null;
								this.EntryIndex++;
								step = LoopHead;
								continue;
						}
						// Only Compare sets resumeAt to EntryDone, and it always arms
						// removeAwaiter first. Parse steps resume at 0 or 1 through objectAwaiter.
						if (resumeAt == EntryDone) {
							if (!removeAwaiter.IsCompleted) {
								this.State = EntryDone;
								this.ValidationAwaiter = removeAwaiter;
								this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, CrossRefLoadStateMachine>(
									ref removeAwaiter,
									ref this);
								return;
							}
							removeAwaiter.GetResult();
						} else {
							if (!objectAwaiter.IsCompleted) {
								this.State = resumeAt;
								this.ObjectAwaiter = objectAwaiter;
								this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<PdfObject>, CrossRefLoadStateMachine>(
									ref objectAwaiter,
									ref this);
								return;
							}
							parsed = objectAwaiter.GetResult();
						}
						step = resumeAt;
					}
				} catch (Exception ex) {
					this.State = -2;
					this.Entries = null;
					this.Builder.SetException(ex);
					return;
				}
				this.State = -2;
				this.Entries = null;
				this.Builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) {
				this.Builder.SetStateMachine(stateMachine);
			}
		}

		[StructLayout(LayoutKind.Auto)]
		private partial struct SerializeEntriesState : IAsyncStateMachine {
			/// <summary>
			/// Builder completes with an int, unlike the long results of the two searches and the
			/// plain completion of the cross-reference check.
			/// </summary>
			public int State;
			public AsyncTaskMethodBuilder<int> Builder;
			public PdfDocument Owner;
			public IList<XrefEntry> Entries;
			public int Count;
			public ByteBuffer2 Buffer;
			public bool Recovering;
			private PdfStream2 Trailer;
			private ConfigNode XrefSection;
			private PdfArray Table;
			private ByteBuffer2 Tokens;
			private int Depth;
			private ByteBuffer2 Scratch;
			private byte[] Bytes;
			private PdfArray Candidate;
			private int Attempts;
			private XrefEntry Current;
			private TaskAwaiter TokenAwaiter;
			private string Keyword;
			private TaskAwaiter<PdfObject> ObjectAwaiter;
		}
	}
}

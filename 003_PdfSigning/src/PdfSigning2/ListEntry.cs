using System;
using PdfSigning2;

namespace PdfSigning2 {
/// <summary>
/// An entry identified by two keys, with an offset, a state, a priority and a depth.
/// </summary>
internal class ListEntry : CloneableBase   {
    /// <summary>
    /// The state of an entry not stored in an object stream (at a file offset, or free), V=0.
    /// </summary>
    public const int StateNotInObjectStream = 0;
    /// <summary>
    /// The state of an entry stored in an object stream, V=1.
    /// </summary>
    public const int StateInObjectStream = 1;
    /// <summary>
    /// The first key.
    /// </summary>
    private int first;
    /// <summary>
    /// The second key.
    /// </summary>
    private int second;
    /// <summary>
    /// The offset.
    /// </summary>
    private long offset;
    /// <summary>
    /// The state.
    /// </summary>
    private int state;
    /// <summary>
    /// The priority.
    /// </summary>
    private int priority;
    /// <summary>
    /// The depth.
    /// </summary>
    private int depth;
    /// <summary>
    /// Initializes a new instance of the <see cref="ListEntry"/> class.
    /// </summary>
    public ListEntry(   ) : base(   ) {
        state = 0;
        first = 0;
        second = 0;
        offset = 0;
        priority = 0;
        depth = 0;
        }
    /// <summary>
    /// Determines whether this entry is stored in an object stream.
    /// </summary>
    /// <returns>true if this entry is stored in an object stream; otherwise, false.</returns>
    public bool IsInObjectStream(   ) {
        // Only StateInObjectStream counts; every other value, including StateNotInObjectStream, does
        // not.
        return (1 == state);
        }
    /// <summary>
    /// Sets the state.
    /// </summary>
    /// <param name="anExlIndicator">The state.</param>
    public void SetState( int anExlIndicator) {
        state = anExlIndicator;
        }
    /// <summary>
    /// Gets the offset.
    /// </summary>
    /// <returns>Long.</returns>
    public long GetOffset(   ) {
        return offset;
        }
    /// <summary>
    /// Sets the offset.
    /// </summary>
    /// <param name="anCenDirEn_sOfs">The offset.</param>
    public void SetOffset( long anCenDirEn_sOfs) {
        offset = anCenDirEn_sOfs;
        }
    /// <summary>
    /// Gets the priority.
    /// </summary>
    /// <returns>the priority.</returns>
    public int GetPriority(   ) {
        return priority;
        }
    /// <summary>
    /// Sets the priority.
    /// </summary>
    /// <param name="newPriority">The priority.</param>
    public void SetPriority( int newPriority) {
        priority = newPriority;
        }
    /// <summary>
    /// Gets the depth.
    /// </summary>
    /// <returns>Integer.</returns>
    public int GetDepth(   ) {
        return depth;
        }
    /// <summary>
    /// Sets the depth.
    /// </summary>
    /// <param name="anLfhLen">The depth.</param>
    public void SetDepth( int anLfhLen) {
        depth = anLfhLen;
        }
    /// <summary>
    /// Gets the first key.
    /// </summary>
    /// <returns>Integer.</returns>
    public int GetFirst(   ) {
        return first;
        }
    /// <summary>
    /// Gets the second key.
    /// </summary>
    /// <returns>Integer.</returns>
    public int GetSecond(   ) {
        return second;
        }
    /// <summary>
    /// Sets the first and second keys.
    /// </summary>
    /// <param name="anLfhOfs">The first key.</param>
    /// <param name="anLhofsAnLfhlen">The second key.</param>
    public void SetKeys( int anLfhOfs, int anLhofsAnLfhlen) {
        first = anLfhOfs;
        second = anLhofsAnLfhlen;
        }
    /// <summary>
    /// Returns a <see cref="System.String"/> that represents this instance.
    /// </summary>
    /// <returns>A <see cref="System.String"/> that represents this instance.</returns>
    public override string ToString() {
        // The state, priority and depth are not part of this text. For example, keys 12 and 0 with
        // offset 900 give "12 0, ofs: 900".
        return first.ToString()
            + " " + second.ToString()
            + ", ofs: " + offset.ToString();
        }
    }
}

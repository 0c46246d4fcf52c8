/*
 * Holds one queued edit against an HTML string: a named position marker, an insertion of text or a
 * deletion of a span, each anchored at a Start index into the unmodified text. The constructor
 * checks how action, start, length and text combine. Offset collects the shifts caused by earlier
 * edits, so Start + Offset is where the edit lands in the text as edited so far.
 */
using System;
using System.Text;

namespace Dranelix
{
	public class HTMLModification
	{
		public enum TextAction { none, markPosition, insert, delete };

		protected string _name = null;
		protected TextAction _action;
		/// <summary>
		/// Holds either a string or a StringBuilder. Text and GetTextLength check which type it is
		/// before reading it.
		/// </summary>
		protected object _text = null;
		protected int _start = -1;
		protected int _length = -1;
		protected int _offset = 0;

		public string Name { get { return _name; } set { _name = value; } }
		public string Text { get { return _text is string ? (string)_text : ((StringBuilder)_text).ToString(); } }
		public TextAction Action { get { return _action; } }
		public int Start { get { return _start; } }
		/// <summary>
		/// When text is stored, Length is recomputed from it on every read, so a StringBuilder that
		/// grows after queuing also changes this Length.
		/// </summary>
		public int Length { get { return _text != null ? GetTextLength() : _length; } }
		protected int GetTextLength() { return _text is string ? ((string)_text).Length : ((StringBuilder)_text).Length; }
		public int Offset { get { return _offset; } }
		/// <summary>
		/// Returns the running total so callers can see the new shift. Example: an offset of 3 plus
		/// AddOffset(-2) gives 1.
		/// </summary>
		public int AddOffset(int dif) { _offset += dif; return _offset; }

		public HTMLModification(TextAction action, int start, int length, object text, string name)
		{
			if (action == TextAction.none) throw new ArgumentException("action is not allowed to be 'none'", "action");
			if (action == TextAction.insert && !(text is string) && !(text is StringBuilder)) throw new ArgumentException("text must be of type string or StringBuilder", "text");
			if (start < 0) throw new ArgumentException("start position less than 0", "start");
			// markPosition accepts a length of 0. Other actions reject a length of 0 or less only
			// when text is a string.
			if ((length < 0 && action == TextAction.markPosition) || (length <= 0 && action != TextAction.markPosition && text is string)) throw new ArgumentException("markPosition:length less than 0 (else:length less than or equal 0)", "length");

			_action = action;
			_start = start;
			_text = text;
			// When text is given, the length argument is ignored and the stored length comes from
			// the text itself.
			_length = _text != null ? GetTextLength() : length;
			_name = name;
		}		
	}
}

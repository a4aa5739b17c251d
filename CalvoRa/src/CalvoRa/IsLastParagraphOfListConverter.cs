/*
 * Tells a binding whether a paragraph sits in the last item of a WPF List by walking up from
 * Paragraph to ListItem to List and comparing with LastListItem; a paragraph outside a list gives
 * false, and a non-paragraph throws.
 */
using System;
using System.Windows.Documents;
using CalvoRa.ViewModels;
using Mechanical3.MVVM;

namespace CalvoRa {
	public class IsLastParagraphOfListConverter : SimpleConverterBase<object, bool> {

		public override bool Convert(object obj) {
			var paragraph = obj as Paragraph;
			if(paragraph == null) { throw new ArgumentException("Object not a paragraph!"); }
			var listItem = paragraph.Parent as ListItem;
			var listBlock = listItem?.Parent as List;
			if(listBlock == null) { return false; }
			if(listBlock.ListItems.Count == 0) { throw new ArgumentException("List is empty!"); }
			return listBlock.ListItems.LastListItem == listItem;
		}

		public override object ConvertBack(bool value) {
			throw new NotSupportedException();
		}
	}
}

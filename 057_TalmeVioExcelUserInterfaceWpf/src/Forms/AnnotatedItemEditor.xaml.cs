/*
 * A WPF rich-text editor for the text of a selected presentation shape, converting between GemBox
 * paragraphs and FlowDocument blocks. SetSelections installs an AnnotatedItemViewModel and calls
 * UpdateText, which loads the shape's paragraphs into the editor and rebuilds nested WPF Lists
 * from list levels. When the window closes with a true DialogResult, the Closed handler clears the
 * shape's paragraphs and writes the editor's blocks back, recursing through nested lists with
 * AddList. The text of each paragraph is copied in both directions through the two Block adapter
 * types and CopyTo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;

using TalmeVio.Excel.UserInterface.Wpf.Forms.AnnotatedViewports;
using TalmeVio.Excel.UserInterface.Wpf.Forms.AnnotatedViewports.Document;

using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.Model.Document.GemBoxPpt;

using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;

using GemBox.Drawing;
using Color = GemBox.Presentation.Color;
using GemBox.Presentation;
using Block = System.Windows.Documents.Block;
using System.Windows.Documents.Serialization;
using System.Windows.Markup;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
	/// <summary>
	/// Interaction logic for AnnotatedItemEditor.xaml
	/// </summary>
	public partial class AnnotatedItemEditor : Window, IAnnotatedItemEditor
	{
		private ApplicationContext _ctx;

		public AnnotatedItemEditor(ApplicationContext ctx)
		{
			InitializeComponent();

			_ctx = ctx;

			this.InitialiseWindow(null);

			this.Closed += AnnotatedItemEditor_Closed;
		}

		/// <summary>
		/// Copy all the editted text from the RichTextBox via GempDoc doc into the editted shape
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void AnnotatedItemEditor_Closed(object sender, EventArgs e)
		{
			// Only an accepted dialog writes back, and the shape's old paragraphs are replaced
			// entirely by what the editor holds.
			if (DialogResult == true)
			{
				GemBox.Presentation.Shape textShape = ViewModel.GetShapeForText();
				if (textShape == null)
				{
					return;
				}

				if (textShape.Text.Paragraphs.Any())
				{
					textShape.Text.Paragraphs.Clear();
				}

				// Top-level blocks that are neither a Paragraph nor a List, such as tables or
				// sections, are skipped.
				foreach (Block blocks in _editor.Document.Blocks.OfType<Block>())
				{
					if (blocks is System.Windows.Documents.Paragraph p)
					{
						GemBox.Presentation.TextParagraph textparagraph = textShape.Text.AddParagraph();
						AddParagraph(textShape, p, textparagraph);
						continue;
					}
					if (blocks is System.Windows.Documents.List list)
					{
						AddList(textShape, list, 1);
						continue;
					}				
				}
			}
		}

		/// <summary>
		/// Adds one shape paragraph per list item, using depth as the shape list level, with
		/// top-level lists at depth 1. A list nested inside an item recurses with depth + 1, so its
		/// paragraphs follow the paragraph of the item that contains it.
		/// </summary>
		private void AddList(GemBox.Presentation.Shape shp, System.Windows.Documents.List list, int depth)
		{
			foreach (ListItem listItem in list.ListItems)
			{
				GemBox.Presentation.TextParagraph textparagraph = shp.Text.AddParagraph();
				if (list.MarkerStyle == System.Windows.TextMarkerStyle.Decimal)
				{
					textparagraph.Format.List.NumberType = ListNumberType.ArabicPeriod;
				}
				if (list.MarkerStyle == System.Windows.TextMarkerStyle.Disc)
				{
					textparagraph.Format.List.BulletType = ListBulletType.Character;
				}

				//indentation of the paragraph in the list
				if (double.IsNaN(list.Margin.Left))
				{
					// UpdateText gives every list it builds a NaN left margin, so loaded lists
					// take this path; for example, depth 2 gives a 40 pt special indentation.
					textparagraph.Format.IndentationSpecial = Length.From(20 * depth, LengthUnit.Point);
					textparagraph.Format.List.RelativeSize = 0.99;
				}

				textparagraph.Format.List.Level = depth;
				foreach (Block block in listItem.Blocks.OfType<Block>())
				{
					if (block is System.Windows.Documents.Paragraph p)
					{
						AddParagraph(shp, p, textparagraph);
						continue;
					}
					if (block is System.Windows.Documents.List l)
					{
						AddList(shp, l, depth + 1);
						continue;
					}
				}

			};
		}
	

		private void AddParagraph(GemBox.Presentation.Shape shp, System.Windows.Documents.Paragraph p, TextParagraph destp)
		{
			Forms.AnnotatedViewports.Document.Block srcp = new Forms.AnnotatedViewports.Document.Block(p);

			var destdoc = new TalmeVio.Model.Document.GemBoxPpt.Block(destp);
			srcp.CopyTo(destdoc);
		}

		private Color GetColor(System.Windows.Media.Color color)
		{
			return Color.FromRgb(color.R, color.G, color.B, (255 - color.A) / 255);
		}

		public AnnotatedItemViewModel ViewModel
		{
			get { return DataContext as AnnotatedItemViewModel; }
		}

		/// <summary>
		/// Load the selected shapes into the annotation viewer
		/// </summary>
		/// <param name="selections"></param>
		public void SetSelections(IEnumerable<GemBox.Presentation.VisualDrawing> selections)
		{
			this.InitialiseViewModel(new AnnotatedItemViewModel(_ctx, selections));
			UpdateText();
		}

		/// <summary>
		/// Runs at ContextIdle priority, after pending layout and input work, and appends to the
		/// editor's existing blocks. The stack holds the open list at each nesting level. A deeper
		/// paragraph pushes a new List into the last item of the current list. A shallower
		/// paragraph pops back to the list at its level. An empty or non-list paragraph closes all
		/// lists.
		/// </summary>
		public void UpdateText()
		{
			Dispatcher.InvokeAsync(() =>
			{
				GemBox.Presentation.Shape textShape = ViewModel.GetShapeForText();
				if (textShape != null)
				{
					Stack<List> listStack = new Stack<List>();
					List listCurr = null;
					int prevDepth = 0;

					foreach (GemBox.Presentation.TextParagraph textParagraph in textShape.Text.Paragraphs)
					{
						// An empty paragraph is loaded as a blank plain paragraph and ends any
						// open list.
						if (textParagraph.Elements.Count == 0)
						{
							listStack.Clear();
							prevDepth = 0;
							_editor.Document.Blocks.Add(new System.Windows.Documents.Paragraph());
							continue;
						}

						var wpfParagraph = new System.Windows.Documents.Paragraph();
						
						if (textParagraph.Format.List.BulletType != ListBulletType.None || textParagraph.Format.List.NumberType != ListNumberType.None)
						{
                            List list = null;

							// Shape list levels are one-based and depth is zero-based: level 1 is
							// depth 0 and level 2 is depth 1.
							var depth = textParagraph.Format.List.Level - 1;
							if (listStack.Count == 0)
							{
								list = new List();
								_editor.Document.Blocks.Add(list); 
								listStack.Push(list);
							}
							else if (prevDepth != depth)
							{
								if (depth < prevDepth)
								{
									// For example, going from depth 2 to depth 0 pops until one
									// list remains, which is the outermost; the stack never drops
									// below one entry.
									while (listStack.Count > 1 && listStack.Count > depth + 1)
									{
										listStack.Pop();
									}
                                    list = listStack.Peek();
								}
								else
								{
									list = new List();
									listStack.Push(list);
									// The new list goes into the last item of the current list, so
									// it renders inside that item.
									listCurr.ListItems.LastListItem.Blocks.Add(list);
								}
							    prevDepth = depth;
							}
							else
							{
								list = listCurr;
							}

                            // The NaN left margin is what AddList checks for before applying its
                            // own depth-based indentation on write-back.
                            list.Margin = new Thickness(double.NaN, 0, double.NaN, 0);

						    var listItem = new ListItem(wpfParagraph);
							list.ListItems.Add(listItem);

							if (textParagraph.Format.List.NumberType != ListNumberType.None)
							{
								list.MarkerStyle = System.Windows.TextMarkerStyle.Decimal;
							}
							else
							{
								list.MarkerStyle = System.Windows.TextMarkerStyle.Disc;
							}

							listCurr = list;
						}
						else
						{
							listStack.Clear();
                            prevDepth = 0;
							_editor.Document.Blocks.Add(wpfParagraph);
						}

                        // The shape paragraph's content is copied only after the WPF paragraph has
                        // been placed in the document or list.
                        AnnotatedViewports.Document.Block wpfTextParagraph = new AnnotatedViewports.Document.Block(wpfParagraph);

						var srcBlock = new TalmeVio.Model.Document.GemBoxPpt.Block(textParagraph);
						srcBlock.CopyTo(wpfTextParagraph);
					}
				}
			}, System.Windows.Threading.DispatcherPriority.ContextIdle);
		}
	}
}

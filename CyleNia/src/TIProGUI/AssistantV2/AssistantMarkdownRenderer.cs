/*
 * Builds a vertical stack of WPF elements from a list of parsed markdown blocks. Render creates
 * the root panel, and AddBlocks passes each block to Build, which picks a builder by block type.
 * Paragraphs, headings and table cells go through Text and AddInlines, which recurse into styled
 * spans and links. Lists and quotes call AddBlocks again for their child blocks, so nesting of any
 * depth is handled the same way. Colours are dynamic resource references, and link clicks go to
 * the callback given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>
    /// Turns the shared markdown blocks into WPF elements.
    /// </summary>
    public sealed class AssistantMarkdownRenderer
    {
        /// <summary>
        /// Receives the URL of a clicked hyperlink; if it is null, clicks do nothing because the
        /// handler invokes it with ?.
        /// </summary>
        private readonly Action<string> _linkClicked;
        /// <summary>
        /// Only scaled text and code get an explicit size from this value. With 12, a level-1
        /// heading gets 16.2 and code gets 11.4.
        /// </summary>
        private readonly double _baseSize;

        public AssistantMarkdownRenderer(Action<string> linkClicked, double baseSize)
        {
            _linkClicked = linkClicked;
            _baseSize = baseSize;
        }

        public StackPanel Render(IList<MdBlock> blocks)
        {
            StackPanel panel = new StackPanel();
            // Passing a gap of 0 gives the default spacing of 8 between top-level blocks.
            AddBlocks(panel, blocks, 0);
            return panel;
        }

        /// <summary>
        /// A gap of 0 or less falls back to 8. The extra gap is added on top of the element's own
        /// margin. A level-1 heading that is not first ends up with a top margin of 6 + 8 = 14.
        /// Blocks that Build returns as null are skipped and do not count as the first element. The
        /// cast holds because every builder returns a FrameworkElement.
        /// </summary>
        private void AddBlocks(StackPanel into, IList<MdBlock> blocks, double gap)
        {
            bool first = true;
            foreach (MdBlock block in blocks)
            {
                UIElement element = Build(block);
                if (element is null) continue;
                if (!first)
                    ((FrameworkElement)element).Margin = Add(((FrameworkElement)element).Margin, 0, gap > 0 ? gap : 8, 0, 0);
                into.Children.Add(element);
                first = false;
            }
        }

        private static Thickness Add(Thickness t, double left, double top, double right, double bottom)
        {
            return new Thickness(t.Left + left, t.Top + top, t.Right + right, t.Bottom + bottom);
        }

        private UIElement Build(MdBlock block)
        {
            switch (block)
            {
                case MdParagraph paragraph:
                    return Text(paragraph.Inlines, 1.0, FontWeights.Normal);

                case MdHeading heading:
                    // Levels 4 and deeper keep the body size and differ only by the SemiBold
                    // weight.
                    double scale = heading.Level == 1 ? 1.35 : heading.Level == 2 ? 1.20 : heading.Level == 3 ? 1.1 : 1.0;
                    TextBlock t = Text(heading.Inlines, scale, FontWeights.SemiBold);
                    // This margin is set before AddBlocks adds its gap, so the two add up rather
                    // than replace each other.
                    t.Margin = new Thickness(0, heading.Level <= 2 ? 6 : 2, 0, 0);
                    return t;

                case MdList list:
                    return BuildList(list);

                case MdCodeBlock code:
                    return BuildCode(code);

                case MdQuote quote:
                    return BuildQuote(quote);

                case MdTable table:
                    return BuildTable(table);

                case MdRule _:
                    Border rule = new Border
                    {
                        Height = 1,
                        Margin = new Thickness(0, 6, 0, 6),
                    };
                    rule.SetResourceReference(Border.BackgroundProperty, "LineHoverBrush");
                    return rule;

                // Unknown block types produce null, which AddBlocks skips.
                default:
                    return null;
            }
        }

        // ---- text ----------------------------------------------------------

        private TextBlock Text(IEnumerable<MdInline> inlines, double scale, FontWeight weight)
        {
            TextBlock text = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = weight };
            // At scale 1.0 FontSize is left unset, so the text inherits its size from its
            // container.
            if (Math.Abs(scale - 1.0) > 0.001) text.FontSize = _baseSize * scale;
            // A resource reference is looked up dynamically, so the brush follows theme changes
            // after rendering.
            text.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            AddInlines(text.Inlines, inlines);
            return text;
        }

        /// <summary>
        /// Recurses for styled text and links, filling their own inline collections with the child
        /// inlines. Inline types not matched below are dropped.
        /// </summary>
        private void AddInlines(InlineCollection into, IEnumerable<MdInline> inlines)
        {
            foreach (MdInline inline in inlines)
            {
                switch (inline)
                {
                    case MdText t:
                        into.Add(new Run(t.Text));
                        break;

                    case MdBreak _:
                        into.Add(new LineBreak());
                        break;

                    case MdCode code:
                        Run run = new Run(code.Text)
                        {
                            FontFamily = new FontFamily("Consolas"),
                            FontSize = _baseSize * 0.95,
                        };
                        run.SetResourceReference(TextElement.BackgroundProperty, "InsetBrush");
                        into.Add(run);
                        break;

                    case MdStyled styled:
                        Span span = new Span();
                        // BoldItalic matches both this test and the italic one. Strike only adds
                        // the strikethrough.
                        if (styled.Style == MdStyle.Bold || styled.Style == MdStyle.BoldItalic)
                            span.FontWeight = FontWeights.SemiBold;
                        if (styled.Style == MdStyle.Italic || styled.Style == MdStyle.BoldItalic)
                            span.FontStyle = FontStyles.Italic;
                        if (styled.Style == MdStyle.Strike)
                            span.TextDecorations = System.Windows.TextDecorations.Strikethrough;
                        AddInlines(span.Inlines, styled.Children);
                        into.Add(span);
                        break;

                    case MdLinkInline link:
                        Hyperlink hyperlink = new Hyperlink { ToolTip = link.Url, Cursor = System.Windows.Input.Cursors.Hand };
                        hyperlink.SetResourceReference(TextElement.ForegroundProperty, "AccentBrush");
                        // The URL is copied into a local first, so the click handler keeps the
                        // string itself and not the link object.
                        string url = link.Url;
                        hyperlink.Click += (_, args) => _linkClicked?.Invoke(url);
                        AddInlines(hyperlink.Inlines, link.Children);
                        into.Add(hyperlink);
                        break;
                }
            }
        }

        // ---- structure -----------------------------------------------------

        private UIElement BuildList(MdList list)
        {
            StackPanel panel = new StackPanel();
            // Numbering starts at list.Start and goes up by one per item. Start 3 with three items
            // gives 3., 4., 5.; unordered lists ignore it.
            int number = list.Start;
            bool first = true;
            foreach (MdListItem item in list.Items)
            {
                Grid line = new Grid();
                // Numbered markers get a wider fixed column than bullets. Item bodies fill the
                // remaining star column.
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(list.Ordered ? 26 : 18) });
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                if (!first) line.Margin = new Thickness(0, 3, 0, 0);

                TextBlock marker = new TextBlock
                {
                    Text = list.Ordered ? $"{number}." : "•",
                    HorizontalAlignment = HorizontalAlignment.Left,
                };
                marker.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                Grid.SetColumn(marker, 0);

                StackPanel body = new StackPanel();
                // Blocks inside an item are spaced by 3 rather than the default 8.
                AddBlocks(body, item.Blocks, 3);
                Grid.SetColumn(body, 1);

                line.Children.Add(marker);
                line.Children.Add(body);
                panel.Children.Add(line);
                number++;
                first = false;
            }
            return panel;
        }

        private UIElement BuildQuote(MdQuote quote)
        {
            StackPanel body = new StackPanel();
            // Quoted blocks are spaced by 4. The left border drawn below forms the quote bar.
            AddBlocks(body, quote.Blocks, 4);
            Border bar = new Border
            {
                BorderThickness = new Thickness(3, 0, 0, 0),
                Padding = new Thickness(10, 2, 0, 2),
                Child = body,
                Opacity = 0.9,
            };
            bar.SetResourceReference(Border.BorderBrushProperty, "AccentBrushBorder");
            return bar;
        }

        private UIElement BuildCode(MdCodeBlock code)
        {
            TextBlock text = new TextBlock
            {
                Text = code.Text,
                FontFamily = new FontFamily("Consolas"),
                FontSize = _baseSize * 0.95,
                TextWrapping = TextWrapping.Wrap,
            };
            text.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

            Border box = new Border
            {
                Padding = new Thickness(10, 8, 10, 8),
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                Child = text,
            };
            box.SetResourceReference(Border.BackgroundProperty, "InsetBrush");
            box.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            return box;
        }

        private UIElement BuildTable(MdTable table)
        {
            Grid grid = new Grid();
            // The header sets the column count. Rows with fewer cells leave the remaining columns
            // empty.
            int columns = table.Header.Count;
            double[] weights = ColumnWeights(table);
            for (int column = 0; column < columns; column++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(weights[column], GridUnitType.Star),
                    MinWidth = 44,
                });
            }

            int row = 0;
            AddRow(grid, row++, table.Header, table.Alignments, header: true);
            foreach (List<List<MdInline>> cells in table.Rows)
                AddRow(grid, row++, cells, table.Alignments, header: false);

            // The frame draws only the top and left edges, and each cell draws its right and
            // bottom edges. Together they make one continuous set of lines with no doubled
            // borders.
            Border frame = new Border
            {
                BorderThickness = new Thickness(1, 1, 0, 0),
                CornerRadius = new CornerRadius(0),
                Child = grid,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            frame.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            // The frame is left-aligned inside an outer Grid, so its width is not stretched by the
            // panel it is placed in.
            return new Grid { Children = { frame } };
        }

        private void AddRow(Grid grid, int rowIndex, List<List<MdInline>> cells, List<MdAlign> alignments, bool header)
        {
            // Adds one auto-height row per call. rowIndex matches this row because rows are added
            // in order, header first.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int column = 0; column < cells.Count; column++)
            {
                TextBlock text = Text(cells[column], 1.0, header ? FontWeights.SemiBold : FontWeights.Normal);
                // Columns with no alignment entry default to Left.
                MdAlign align = column < alignments.Count ? alignments[column] : MdAlign.Left;
                text.TextAlignment = align switch
                {
                    MdAlign.Right => TextAlignment.Right,
                    MdAlign.Center => TextAlignment.Center,
                    _ => TextAlignment.Left,
                };

                Border cell = new Border
                {
                    BorderThickness = new Thickness(0, 0, 1, 1),
                    Padding = new Thickness(8, 4, 8, 4),
                    Child = text,
                };
                cell.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
                // Only header cells are shaded.
                if (header) cell.SetResourceReference(Border.BackgroundProperty, "InsetBrush");
                Grid.SetRow(cell, rowIndex);
                Grid.SetColumn(cell, column);
                grid.Children.Add(cell);
            }
        }

        /// <summary>
        /// Proportional column widths. A column full of long prose gets more room than a short one,
        /// which stops dates and numbers from wrapping one word per line.
        /// </summary>
        public static double[] ColumnWeights(MdTable table)
        {
            // Each weight is the longest plain-text length in the column, header included, clamped
            // to 6..40. A date column with at most 10 characters gets 10, and a prose column of
            // 120 characters gets 40. The prose column therefore receives 40 of the 50 star units.
            // An empty column still gets 6. Rows too short to reach a column are skipped for that
            // column.
            int columns = table.Header.Count;
            double[] weights = new double[columns];
            for (int column = 0; column < columns; column++)
            {
                int widest = AssistantMarkdown.PlainText(table.Header[column]).Length;
                foreach (List<List<MdInline>> row in table.Rows)
                    if (column < row.Count) widest = Math.Max(widest, AssistantMarkdown.PlainText(row[column]).Length);
                weights[column] = Math.Max(6, Math.Min(40, widest));
            }
            return weights;
        }
    }
}

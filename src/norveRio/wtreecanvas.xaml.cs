/*
 * Draws the connector lines that show a tree row's place in its hierarchy, to the left of the
 * row's content. On Loaded it clears earlier drawing and collects the DataContext item's
 * ancestors. It then draws one lineWidth-wide column per ancestor, from the nearest on the right
 * to the root on the left. The row's own column gets a branch ending in an arrowhead, and ancestor
 * columns get a vertical line only where that ancestor has later siblings. Sizes, brush and dash
 * pattern come from the dependency properties.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace norveRio
{
    public partial class wTreeCanvas : Canvas
    {
        // Properties
        public static readonly DependencyProperty bracketWidthProperty = DependencyProperty.Register("bracketWidth", typeof(int), typeof(wTreeCanvas), new FrameworkPropertyMetadata(3));
        /// <summary>
        /// The brush, dash pattern and thickness are shared by every line drawn.
        /// </summary>
        public static readonly DependencyProperty lineBrushProperty = DependencyProperty.Register("lineBrush", typeof(Brush), typeof(wTreeCanvas), new FrameworkPropertyMetadata(Brushes.Gray));
        /// <summary>
        /// The default is a dash of length 1 with a gap of 0, which strokes as a solid line.
        /// </summary>
        public static readonly DependencyProperty lineDashArrayProperty = DependencyProperty.Register("lineDashArray", typeof(DoubleCollection), typeof(wTreeCanvas), new FrameworkPropertyMetadata(new DoubleCollection()
        {
            1.0,
            0.0
        }));
        public static readonly DependencyProperty lineThicknessProperty = DependencyProperty.Register("lineThickness", typeof(int), typeof(wTreeCanvas), new FrameworkPropertyMetadata(1));
        /// <summary>
        /// The width of each ancestor column in device-independent units; the canvas is this times
        /// the number of ancestors.
        /// </summary>
        public static readonly DependencyProperty lineWidthProperty = DependencyProperty.Register("lineWidth", typeof(int), typeof(wTreeCanvas), new FrameworkPropertyMetadata(20));

        public wTreeCanvas()
        {
            InitializeComponent();
        }

        // Properties
        public int bracketWidth
        {
            get
            {
                return (int)GetValue(bracketWidthProperty);
            }
            set
            {
                SetValue(bracketWidthProperty, value);
            }
        }

        public Brush lineBrush
        {
            get
            {
                return (Brush)GetValue(lineBrushProperty);
            }
            set
            {
                SetValue(lineBrushProperty, value);
            }
        }

        public DoubleCollection lineDashArray
        {
            get
            {
                return (DoubleCollection)GetValue(lineDashArrayProperty);
            }
            set
            {
                SetValue(lineDashArrayProperty, value);
            }
        }

        public int lineThickness
        {
            get
            {
                return (int)GetValue(lineThicknessProperty);
            }
            set
            {
                SetValue(lineThicknessProperty, value);
            }
        }

        public int lineWidth
        {
            get
            {
                return (int)GetValue(lineWidthProperty);
            }
            set
            {
                SetValue(lineWidthProperty, value);
            }
        }

        // Events
        void Canvas_Loaded(Object sender, RoutedEventArgs e)
        {
            // Limpar todo o desenho
            Children.Clear();

            // Obter o item que representa este TreeCanvas
            wParentChildren? dataChild = DataContext as wParentChildren;

            // Drawing happens once on Loaded and uses ActualHeight at that moment. A missing
            // DataContext, or one that is not a wParentChildren, leaves the canvas empty.
            if (dataChild == null)
            {
                return;
            }

            // Obter todos os pais
            var parents = new List<wParentChildren>();

            // Ancestors are collected nearest first, so C under B under A gives [B, A]. A root
            // item has none, so the width becomes 0 and nothing is drawn.
            for (var item = dataChild;
                item.getParent() != null;
                item = item.getParent()
            )
            {
                parents.Add(item.getParent());
            }

            // Desenhar cada pai
            var left = (parents.Count * lineWidth);

            // With lineWidth 20 and two ancestors, the width is 40, and left then takes the values
            // 20 and 0, one column per pass.
            Width = left;

            foreach (var parent in parents)
            {
                left -= lineWidth;

                // Determinar se foi o último pai
                var parentChildren = parent.getChildren();

                // dataChild moves up with the loop: first the row's item, then each ancestor, so
                // each column asks whether that node is the last child of its parent; index 2 of 3
                // children passes. The DataContext test inside holds only on the first pass, so
                // only the row's own column gets a branch.
                if (parentChildren.IndexOf(dataChild) + 1 == parentChildren.Count)
                {
                    // Desenhar o esquema (se for root)
                    if (dataChild == DataContext)
                    {
                        // Linha vertical (somente metade)
                        var line = new Line
                        {
                            X1 = lineWidth / 2,
                            Y1 = -1,
                            X2 = lineWidth / 2,
                            Y2 = ActualHeight / 2,

                            Stroke = lineBrush,
                            StrokeDashArray = lineDashArray,
                            StrokeThickness = lineThickness,
                            SnapsToDevicePixels = true,
                        };
                        // The vertical above runs from -1 down to mid-height, an L-shaped end for
                        // a last child that reaches just above the top edge to meet the row above.
                        // SetLeft moves the column-local coordinates into this column.
                        SetLeft(line, left);
                        Children.Add(line);

                        // Linha horizontal
                        line = new Line
                        {
                            X1 = lineWidth / 2,
                            Y1 = ActualHeight / 2,
                            X2 = lineWidth,
                            Y2 = ActualHeight / 2,

                            Stroke = lineBrush,
                            StrokeDashArray = lineDashArray,
                            StrokeThickness = lineThickness,
                            SnapsToDevicePixels = true,
                        };
                        SetLeft(line, left);
                        Children.Add(line);

                        // Colchete da linha horizontal (superior)
                        line = new Line
                        {
                            X1 = lineWidth - bracketWidth,
                            Y1 = ActualHeight / 2 - bracketWidth,
                            X2 = lineWidth,
                            Y2 = ActualHeight / 2,

                            Stroke = lineBrush,
                            StrokeDashArray = lineDashArray,
                            StrokeThickness = lineThickness,
                            SnapsToDevicePixels = true,
                        };
                        // The two short strokes run from lineWidth minus bracketWidth, above and
                        // below mid-height, to the end of the horizontal, forming an arrowhead;
                        // with the defaults 20 and 3 they go from (17, mid-3) and (17, mid+3) to
                        // (20, mid).
                        SetLeft(line, left);
                        Children.Add(line);

                        // Colchete da linha horizontal (inferior)
                        line = new Line
                        {
                            X1 = lineWidth - bracketWidth,
                            Y1 = ActualHeight / 2 + bracketWidth,
                            X2 = lineWidth,
                            Y2 = ActualHeight / 2,

                            Stroke = lineBrush,
                            StrokeDashArray = lineDashArray,
                            StrokeThickness = lineThickness,
                            SnapsToDevicePixels = true,
                        };
                        SetLeft(line, left);
                        Children.Add(line);
                    }
                }
                else
                {
                    // Linha vertical
                    var line = new Line
                    {
                        X1 = lineWidth / 2,
                        Y1 = 0,
                        X2 = lineWidth / 2,
                        Y2 = ActualHeight + 1,

                        Stroke = lineBrush,
                        StrokeDashArray = lineDashArray,
                        StrokeThickness = lineThickness,
                        SnapsToDevicePixels = true,
                    };
                    // A node with later siblings gets a full-height vertical from 0 to one unit
                    // past the bottom, so the line carries on into the next row. This applies in
                    // ancestor columns too, not only the row's own column.
                    SetLeft(line, left);
                    Children.Add(line);

                    // Desenhar o esquema (se for root)
                    if (dataChild == DataContext)
                    {
                        // Linha horizontal
                        line = new Line
                        {
                            X1 = lineWidth / 2,
                            Y1 = ActualHeight / 2,
                            X2 = lineWidth,
                            Y2 = ActualHeight / 2,

                            Stroke = lineBrush,
                            StrokeDashArray = lineDashArray,
                            StrokeThickness = lineThickness,
                            SnapsToDevicePixels = true,
                        };
                        // The horizontal starts at the column centre, where lineWidth / 2 is
                        // integer division (20 and 21 both give 10), and ends at the column's
                        // right edge.
                        SetLeft(line, left);
                        Children.Add(line);

                        // Colchete da linha horizontal (superior)
                        line = new Line
                        {
                            X1 = lineWidth - bracketWidth,
                            Y1 = ActualHeight / 2 - bracketWidth,
                            X2 = lineWidth,
                            Y2 = ActualHeight / 2,

                            Stroke = lineBrush,
                            StrokeDashArray = lineDashArray,
                            StrokeThickness = lineThickness,
                            SnapsToDevicePixels = true,
                        };
                        SetLeft(line, left);
                        Children.Add(line);

                        // Colchete da linha horizontal (inferior)
                        line = new Line
                        {
                            X1 = lineWidth - bracketWidth,
                            Y1 = ActualHeight / 2 + bracketWidth,
                            X2 = lineWidth,
                            Y2 = ActualHeight / 2,

                            Stroke = lineBrush,
                            StrokeDashArray = lineDashArray,
                            StrokeThickness = lineThickness,
                            SnapsToDevicePixels = true,
                        };
                        SetLeft(line, left);
                        Children.Add(line);
                    }
                }

                // Moving up one level lets the next column be judged by the parent's position
                // among its own siblings.
                dataChild = parent;
            }
        }
    }
}

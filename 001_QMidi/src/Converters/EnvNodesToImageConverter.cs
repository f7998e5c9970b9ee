/*
 * Turns an envelope's node list into points for drawing inside a data grid cell. Abscissas are
 * scaled so the last node reaches the right edge, and ordinates on a 0–100 scale are flipped so
 * larger values sit higher. Points come out in pairs, one pair for each segment between
 * neighbouring nodes, so each inner node appears twice.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace Q_Midi.Converters
{
    public class EnvNodesToImageConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            List<Point> CoordSeries = new List<Point>();
            // Exactly two bound values are expected, the cell and then the node list; any other
            // shape returns an empty collection.
            if (values.Length == 2)
            {
                DataGridCell currentCell = null;
                List<INode> nodeList = null;
                if (values[0] is DataGridCell)
                    currentCell = values[0] as DataGridCell;
                if (values[1] is List<INode>)
                    nodeList = values[1] as List<INode>;
                if (currentCell != null && nodeList != null)
                {
                    // The list must not be empty, and a single node adds no points.
                    INode firstNode = nodeList[0];
                    INode lastNode = nodeList[nodeList.Count - 1];
                    // Cell width boundary correction
                    double widthRatio = (currentCell.ActualWidth - 2) / (lastNode.Abscissa - firstNode.Abscissa);
                    // Cell height boundary correction
                    double heightRatio = (currentCell.ActualHeight - 2) / 100;
                    for (int i = 0; i < nodeList.Count - 1; i++)
                    {
                        INode currentNode = nodeList[i];
                        INode nextNode = nodeList[i + 1];
                        // X is measured from abscissa 0, not from the first node, and both axes
                        // keep a 1-pixel margin. Example: a 202×102 cell with nodes (0,0) and
                        // (100,100) gives ratios 2 and 1, so the segment runs from (1,101) to
                        // (201,1).
                        double currX = 1 + currentNode.Abscissa * widthRatio;
                        double currY = 1 + (100 - currentNode.Ordinate) * heightRatio;
                        Point currentPoint = new Point(currX, currY);
                        double nextX = 1 + nextNode.Abscissa * widthRatio;
                        double nextY = 1 + (100 - nextNode.Ordinate) * heightRatio;
                        Point nextPoint = new Point(nextX, nextY);

                        CoordSeries.Add(currentPoint);
                        CoordSeries.Add(nextPoint);
                    }

                    
                }
            }


           
            return new PointCollection(CoordSeries);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}

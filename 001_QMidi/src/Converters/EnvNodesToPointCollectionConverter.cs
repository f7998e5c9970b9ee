/*
 * Maps an envelope's node list to one point per node, in order, for a polyline that fills a data
 * grid cell. The bound values may come in any order and are told apart by type: the cell, the node
 * list, and an optional string giving the ordinate full scale, which defaults to 100. Points start
 * at 0 with no 1-pixel offset, but the ratios still leave 2 pixels of slack.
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
    public class EnvNodesToPointCollectionConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            List<Point> CoordSeries = new List<Point>();
            DataGridCell currentCell = null;
            List<INode> nodeList = null;
            double maxY = 100;
            foreach(object obj in values)
            {
                if (obj is DataGridCell)
                    currentCell = obj as DataGridCell;
                else if (obj is List<INode>)
                    nodeList = obj as List<INode>;
                else if (obj is string)
                {
                    maxY = System.Convert.ToDouble(obj.ToString());
                }                
            }
            if(maxY <= 0)
            {
                maxY = 100;
            }
            if (currentCell != null && nodeList != null)
            {
                // An empty node list throws here.
                INode firstNode = nodeList[0];
                INode lastNode = nodeList[nodeList.Count - 1];
                // Cell width boundary correction
                double widthRatio = (currentCell.ActualWidth - 2) / (lastNode.Abscissa - firstNode.Abscissa);
                // Cell height boundary correction
                double heightRatio = (currentCell.ActualHeight - 2) / maxY;
                for (int i = 0; i < nodeList.Count; i++)
                {
                    INode currentNode = nodeList[i];                    
                    // Example: a 102×52 cell, full scale "50" and nodes (0,0), (50,25), (100,50)
                    // give both ratios 1 and the points (0,50), (50,25), (100,0).
                    double currX = 0 + currentNode.Abscissa * widthRatio;
                    double currY = 0 + (maxY - currentNode.Ordinate) * heightRatio;
                    Point currentPoint = new Point(currX, currY);
                    CoordSeries.Add(currentPoint);                    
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

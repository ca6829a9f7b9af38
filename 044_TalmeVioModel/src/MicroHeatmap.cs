using System.Collections.Generic;
using System.Drawing;

namespace TalmeVio.Model
{
    /// <summary>
    /// List of Arguments required to create a heatmap micro. Includes style information.
    /// </summary>
    public class MicroHeatmapArguments : List<MicroHeatmapArgument>
    {
        // style info

        private string m_Icon;

        /// <summary>
        /// All of the style values are nullable, and every one can be changed after construction
        /// through its setter.
        /// </summary>
        private double? m_StartColour;

        private double? m_EndColour;

        private double? m_MidColour;

        /// <summary>
        /// StepCount is a double?, so a fractional, zero or negative count is not rejected here.
        /// </summary>
        private double? m_StepCount;

        private double? m_Min;

        /// <summary>
        /// Nothing here requires Min to be at most Max.
        /// </summary>
        private double? m_Max;

        /// <summary>
        /// Constructor for the <see cref="T:TalmeVio.Model.MicroHeatmapArguments" /> class.
        /// </summary>
        /// <param name="icon">Icon for micro heatmap.</param>
        /// <param name="startColour">Start colour of heatmap.</param>
        /// <param name="endColour">End colour of heatmap.</param>
        /// <param name="midColour">Mid colour of heatmap.</param>
        /// <param name="stepCount">Number of steps in heatmap.</param>
        /// <param name="min">Min value for heatmap.</param>
        /// <param name="max">Max value for heatmap.</param>
        public MicroHeatmapArguments(string icon, double? startColour, double? endColour, double? midColour, double? stepCount, double? min, double? max)
        {
            // This class has no parameterless constructor, so the style has to be supplied at
            // creation.
            m_Icon = icon;
            m_StartColour = startColour;
            m_EndColour = endColour;
            m_MidColour = midColour;
            m_StepCount = stepCount;
            m_Min = min;
            m_Max = max;
        }

        /// <summary>
        /// Icon for micro heatmap.
        /// </summary>
        public string Icon
        {
            get
            {
                return m_Icon;
            }
            set
            {
                // Unlike the other argument classes, every style property here can be replaced at
                // any time.
                m_Icon = value;
            }
        }

        /// <summary>
        /// Start colour of heatmap.
        /// </summary>
        public double? StartColour
        {
            get
            {
                return m_StartColour;
            }
            set
            {
                m_StartColour = value;
            }
        }

        /// <summary>
        /// End colour of heatmap.
        /// </summary>
        public double? EndColour
        {
            get
            {
                return m_EndColour;
            }
            set
            {
                m_EndColour = value;
            }
        }

        /// <summary>
        /// Mid colour of heatmap.
        /// </summary>
        public double? MidColour
        {
            get
            {
                return m_MidColour;
            }
            set
            {
                m_MidColour = value;
            }
        }

        /// <summary>
        /// Number of steps in heatmap.
        /// </summary>
        public double? StepCount
        {
            get
            {
                return m_StepCount;
            }
            set
            {
                m_StepCount = value;
            }
        }

        /// <summary>
        /// Min value for heatmap.
        /// </summary>
        public double? Min
        {
            get
            {
                return m_Min;
            }
            set
            {
                m_Min = value;
            }
        }

        /// <summary>
        /// Max value for heatmap.
        /// </summary>
        public double? Max
        {
            get
            {
                return m_Max;
            }
            set
            {
                m_Max = value;
            }
        }
    }

    /// <summary>
    /// Holds data for each cell of arguments for the MicroHeatmap chart.
    /// </summary>
    public struct MicroHeatmapArgument
    {
        /// <summary>
        /// These fields are not readonly, but there are no setters, so the values are fixed after
        /// construction.
        /// </summary>
        private Point m_Cell;
        
        private double? m_Value;

        /// <summary>
        /// Initializes a new instance of the <see cref="MicroHeatmapArgument"/> struct. Constructor for the arguments for each bar.
        /// </summary>
        /// <param name="cell">Cell location.</param>
        /// <param name="value">Performance Value.</param>
        public MicroHeatmapArgument(Point cell, double? value)
        {
            // A default-constructed struct gets Cell (0,0) and a null Value.
            m_Cell = cell;
            m_Value = value;
        }

        /// <summary>
        /// Cell location.
        /// </summary>
        public Point Cell
        {
            get { return m_Cell; }
        }

        /// <summary>
        /// Performance Value.
        /// </summary>
        public double? Value
        {
            get { return m_Value; }
        }
    }

}

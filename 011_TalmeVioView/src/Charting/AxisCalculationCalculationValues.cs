/*
 * Gathers the min/max statistics that axis scaling reads from series values, arranged as frames,
 * then chart areas, then points. Values passed to Add land in per-area MinMaxAreaValues buckets of
 * a frame. Calculate then folds point results into areas, areas into frames and frames into the
 * top object, which also keeps merged totals per area name. Calculate must run after all Add calls
 * and before the results or _areas are read.
 */
using System;
using System.Collections.Generic;

using TalmeVio.Model;
using TalmeVio.Model.Charting;

namespace TalmeVio.View.Charting
{
  /// <summary>
  /// Base class for storing calcuated min max for an axis. 
  /// </summary>
  internal class Values
  {
    /// <summary>
    /// Ranges of running positive and negative sums per point, filled only when points are gathered
    /// one by one.
    /// </summary>
    public MinMax PositiveMinMax { get; protected set;} = new MinMax();
    public MinMax NegativeMinMax { get; protected set; } = new MinMax();
    /// <summary>
    /// Range of the running signed sum at each point across Add calls.
    /// </summary>
    public MinMax AdditiveMinMax { get; protected set; } = new MinMax();
    /// <summary>
    /// Range of the positive and negative shares of the absolute total of each Add call.
    /// </summary>
    public MinMax PercentageMinMax { get; protected set; } = new MinMax();
    public MinMax MinMax { get; protected set; } = new MinMax();
    public MinMax MinMaxWithoutZero { get; protected set; } = new MinMax();
    public bool HasPositive { get; protected set; }
    public bool HasNegative { get; protected set; }
    public int DataPointCount { get; protected set; }

    /// <summary>
    /// Update the min/max values with the same from a different source (calc)
    /// </summary>
    /// <param name="calc"></param>
    public void Update(Values calc)
    {
      // Combines another set into this one through MinMax.Update for each range; the flags are
      // ORed and the point count keeps the larger value.
      PositiveMinMax.Update(calc.PositiveMinMax);
      NegativeMinMax.Update(calc.NegativeMinMax);
      AdditiveMinMax.Update(calc.AdditiveMinMax);
      PercentageMinMax.Update(calc.PercentageMinMax);
      MinMax.Update(calc.MinMax);
      MinMaxWithoutZero.Update(calc.MinMaxWithoutZero);
      HasPositive |= calc.HasPositive;
      HasNegative |= calc.HasNegative;

      DataPointCount = Math.Max(DataPointCount, calc.DataPointCount);
    }
  }
  
  internal class SeriesCalculationFrames : Values
  {
    private List<MinMaxCalulationValues> _frames;
    private bool _gatherMinMaxPerPoint;

    /// <summary>
    /// Merged values per chart area name across all frames; null until Calculate runs.
    /// </summary>
    internal Dictionary<string, Values> _areas;

    public SeriesCalculationFrames(bool gatherMinMaxPerPoint)
    {
      _gatherMinMaxPerPoint = gatherMinMaxPerPoint;
      _frames = new List<MinMaxCalulationValues>();
    }

    internal void Add(int frame,string chartArea, double?[] values, DisplayBlanksType displayBlanksAs)
    {
      // Frames are created up to the given index on demand, so frame 3 on an empty list adds four
      // frames.
      while (frame >= _frames.Count)
        _frames.Add(new MinMaxCalulationValues(_gatherMinMaxPerPoint));

      _frames[frame].Add(chartArea, values, displayBlanksAs);

    }
    internal void Calculate()
    {
      // Rebuilds the per-area map on each call; each frame is calculated first, so its area
      // buckets are complete before they are merged.
      _areas = new Dictionary<string, Values>();
      foreach (var f in _frames)
      {
        f.Calculate();
        this.Update(f);
        foreach (var w in f._calcsByChartArea)
        {
          Values v;
          if (!_areas.TryGetValue(w.Key, out v))
          {
            v = new Values();
            _areas.Add(w.Key, v);
          }
          v.Update(w.Value);
        }
      }
    }



  }


  internal class MinMaxCalulationValues : Values
  {
    private bool _gatherMinMaxPerPoint;
    /// <summary>
    /// One bucket per chart area name, created on first use.
    /// </summary>
    internal Dictionary<string, MinMaxAreaValues> _calcsByChartArea = new Dictionary<string, MinMaxAreaValues>();
    

    /// <summary>
    /// Initialise to store calcuated min max for an axis
    /// </summary>
    /// <param name="gatherMinMaxPerPoint"></param>
    internal MinMaxCalulationValues(bool gatherMinMaxPerPoint)
    {
      _gatherMinMaxPerPoint = gatherMinMaxPerPoint;
    }



    public void Add(string chartArea,double?[] values, DisplayBlanksType displayBlanks)
    {
      MinMaxAreaValues calc;
      if (!_calcsByChartArea.TryGetValue(chartArea, out calc))
      { 
        calc = new MinMaxAreaValues(_gatherMinMaxPerPoint);
        _calcsByChartArea.Add(chartArea, calc);
      }
      calc.Add(values, displayBlanks);
    }
    public void Calculate()
    {
      foreach(var c in _calcsByChartArea.Values)
      {
        c.Calculate();
        this.Update(c);
      }
    }
  }

  /// <summary>
  /// Calculates the scale min/max for a series per point or not depending on if the axis
  /// is a data ais.
  /// </summary>
  internal class MinMaxAreaValues : Values
  {
    private bool _gatherMinMaxPerPoint;
    private List<MinMaxPointValues> _calcsByPoint;

    /// <summary>
    /// If the axis is a data axis or progressive, need calculations to be done per point
    /// or we only need one calcuation item
    /// </summary>
    /// <param name="gatherMinMaxPerPoint"></param>
    internal MinMaxAreaValues(bool gatherMinMaxPerPoint)
    {
      _gatherMinMaxPerPoint = gatherMinMaxPerPoint;
      // The per-point list exists only when gathering per point.
      _calcsByPoint = _gatherMinMaxPerPoint? new List<MinMaxPointValues>() : null;
     
    }
    internal void Add(double?[] values, DisplayBlanksType displayBlanks)
    {
      // Sums for this call only: posSum and negSum feed the percentage range, and totalSum is the
      // sum of absolute values.
      double posSum = 0.0;
      double negSum = 0.0;
      double totalSum = 0.0;
      int dataLength = 0;
      for (int i = 0; i < values.Length; i++)
      {
        var v = values[i];
        // Counts every slot, nulls included, so DataPointCount follows the array length.
        dataLength++;
        if (v!=null)
        {
          var val = v.Value;
          // NaN is skipped unless blanks display as zero, in which case it counts as 0.
          if (double.IsNaN(val))
          {
            if (displayBlanks != DisplayBlanksType.Zero)
              continue;
            else
              val = 0;
          }
          if (_gatherMinMaxPerPoint)
          {
            // Point slots accumulate across Add calls: adding [3, -2] then [4, 1] leaves point 0
            // with positive sum 7, and point 1 with negative sum -2, positive sum 1 and additive
            // sum -1.
            while (_calcsByPoint.Count <= i)
              _calcsByPoint.Add(new MinMaxPointValues());
            var c = _calcsByPoint[i];
            if (val > 0)
            {
              posSum += val;

              c.posSum += val;
              c.PositiveMinMax.UpdateMax(c.posSum);
              c.PositiveMinMax.UpdateMin(c.posSum);
              this.HasPositive = true;
            }
            else if (val < 0)
            {
              negSum += val;

              c.negSum += val;
              c.NegativeMinMax.UpdateMax(c.negSum);
              c.NegativeMinMax.UpdateMin(c.negSum);
              this.HasNegative = true;
            }
            // all points
            c.additiveSum += val;
            c.AdditiveMinMax.UpdateMax(c.additiveSum);
            c.AdditiveMinMax.UpdateMin(c.additiveSum);
          }
          // either series or data items
          totalSum += Math.Abs(val);
          this.MinMax.UpdateMax(val);
          this.MinMax.UpdateMin(val);
          if (val != 0.0)
          {
            this.MinMaxWithoutZero.UpdateMax(val);
            this.MinMaxWithoutZero.UpdateMin(val);
          }
        }
      }
      this.DataPointCount = Math.Max(this.DataPointCount, dataLength);
      // Example: [3, -1] gives totalSum 4, so the range takes in 0.75 and -0.25.
      if (totalSum != 0.0)
      {
        // for percent use totals as total is already 100% of data
        this.PercentageMinMax.UpdateMax(posSum / totalSum);
        this.PercentageMinMax.UpdateMin(negSum / totalSum);
      }
      else
      {
        // With no non-zero data, the percent range takes in 0.
        this.PercentageMinMax.UpdateMax(0);
        this.PercentageMinMax.UpdateMin(0);
      }
    }
    public void Calculate()
    {
      // Folds each point's running-sum ranges into the area; with no per-point list, those ranges
      // keep their defaults.
      if (_calcsByPoint != null)
      {
        foreach (var calc in _calcsByPoint)
          this.Update(calc);
      }


    }

    private void Update(MinMaxPointValues calc )
    {
      PositiveMinMax.Update(calc.PositiveMinMax);
      NegativeMinMax.Update(calc.NegativeMinMax);
      AdditiveMinMax.Update(calc.AdditiveMinMax);
    }
  }

  /// <summary>
  /// Running totals for one point index, shared by all Add calls made to the same area.
  /// </summary>
  internal class MinMaxPointValues
  {
    public MinMax PositiveMinMax = new MinMax();
    public MinMax NegativeMinMax = new MinMax();
    public MinMax AdditiveMinMax = new MinMax();
    public double posSum;
    public double negSum;
    public double additiveSum;
  }

}

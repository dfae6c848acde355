// Stand-in replacement for DevExpress (Spreadsheet charts) written for PeldeLia from its callers: only the members
// PeldeLia calls. A chart is the DrawingML chart part of the loaded file (c:chartSpace), edited in place and written
// back when the workbook is saved.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using C = DocumentFormat.OpenXml.Drawing.Charts;

namespace DevExpress.Spreadsheet.Charts
{
	public enum AxisGroup
	{
		Primary,
		Secondary
	}

	public enum AxisPosition
	{
		Left,
		Right,
		Bottom,
		Top
	}

	public enum LayoutMode
	{
		Factor
	}

	public class ChartCollection
	{
		private readonly List<Chart> _all = new List<Chart>();

		internal IEnumerable<Chart> All => _all;

		internal void Add(Chart chart)
		{
			_all.Add(chart);
		}

		private List<Chart> Live => _all.Where(c => !c.Deleted).ToList();

		public int Count => Live.Count;

		public Chart this[int index] => Live[index];
	}

	public class Chart
	{
		internal Worksheet Owner { get; }

		internal string RelationshipId { get; }

		internal C.ChartSpace Space { get; }

		internal OpenXmlElement Anchor { get; }

		internal bool Deleted { get; private set; }

		/// <summary>Axis scaling switched to manual before its limit is given, by axis id.</summary>
		internal Dictionary<uint, AxisScaling.State> Scalings { get; } = new Dictionary<uint, AxisScaling.State>();

		internal Chart(Worksheet owner, string relationshipId, C.ChartSpace space, OpenXmlElement anchor)
		{
			Owner = owner;
			RelationshipId = relationshipId;
			Space = space;
			Anchor = anchor;
		}

		internal SheetRect Rect => SheetGeometry.AnchorRect(Owner.Sheet, Anchor);

		/// <summary>Position and size on the sheet, in points.</summary>
		public float Left => (float)Rect.Left;

		public float Top => (float)Rect.Top;

		public float Width => (float)Rect.Width;

		public float Height => (float)Rect.Height;

		internal C.Chart ChartElement => Space.GetFirstChild<C.Chart>();

		internal C.PlotArea PlotArea => ChartElement.PlotArea;

		public ChartTitle Title => new ChartTitle(ChartElement);

		public SeriesCollection Series => new SeriesCollection(this);

		public AxisCollection PrimaryAxes => new AxisCollection(this, AxisGroup.Primary);

		public AxisCollection SecondaryAxes => new AxisCollection(this, AxisGroup.Secondary);

		/// <summary>Removes the chart from the sheet; the later charts move down one index.</summary>
		public void Delete()
		{
			Deleted = true;
		}

		/// <summary>The chart groups (scatter, line, bar...) of the plot area: the elements that name their axes.</summary>
		internal List<OpenXmlCompositeElement> Groups =>
			PlotArea.ChildElements.OfType<OpenXmlCompositeElement>().Where(e => e.Elements<C.AxisId>().Any()).ToList();

		internal static List<uint> AxisIds(OpenXmlElement group)
		{
			return group.Elements<C.AxisId>().Select(a => a.Val?.Value ?? 0).ToList();
		}

		/// <summary>The first group is on the primary axes; the first group on any other axes is on the secondary ones.</summary>
		internal OpenXmlCompositeElement Group(AxisGroup axisGroup)
		{
			var groups = Groups;
			var primary = groups.FirstOrDefault();
			if (primary == null || axisGroup == AxisGroup.Primary)
				return primary;
			var primaryIds = AxisIds(primary);
			return groups.FirstOrDefault(g => !AxisIds(g).SequenceEqual(primaryIds));
		}

		internal List<OpenXmlCompositeElement> Axes(OpenXmlElement group)
		{
			if (group == null)
				return new List<OpenXmlCompositeElement>();
			var ids = AxisIds(group);
			return PlotArea.ChildElements.OfType<OpenXmlCompositeElement>()
						   .Where(e => e.LocalName.EndsWith("Ax") && ids.Contains(e.GetFirstChild<C.AxisId>()?.Val?.Value ?? uint.MaxValue))
						   .ToList();
		}

		/// <summary>
		/// Makes a secondary group like the primary one, on two new axes copied from the primary axes: the new
		/// horizontal axis is hidden and the new vertical axis stands on the right.
		/// </summary>
		internal OpenXmlCompositeElement AddSecondaryGroup()
		{
			var primary = Group(AxisGroup.Primary);
			var group = (OpenXmlCompositeElement)primary.CloneNode(true);
			foreach (var child in group.ChildElements.Where(e => e.LocalName == "ser" || e is C.AxisId).ToList())
				child.Remove();
			uint nextId = PlotArea.Descendants<C.AxisId>().Select(a => a.Val?.Value ?? 0).DefaultIfEmpty(0u).Max() + 1;
			var primaryAxes = Axes(primary);
			var newIds = new List<uint>();
			var newAxes = new List<OpenXmlCompositeElement>();
			foreach (var axis in primaryAxes)
			{
				var copy = (OpenXmlCompositeElement)axis.CloneNode(true);
				copy.GetFirstChild<C.AxisId>().Val = nextId;
				newIds.Add(nextId++);
				newAxes.Add(copy);
			}
			for (int i = 0; i < newAxes.Count; i++)
			{
				var axis = newAxes[i];
				axis.GetFirstChild<C.CrossingAxis>().Val = newIds[(i + 1) % newIds.Count];
				var position = axis.GetFirstChild<C.AxisPosition>();
				bool vertical = position?.Val?.Value == C.AxisPositionValues.Left || position?.Val?.Value == C.AxisPositionValues.Right;
				if (vertical)
				{
					position.Val = C.AxisPositionValues.Right;
					axis.RemoveAllChildren<C.Crosses>();
					axis.RemoveAllChildren<C.CrossesAt>();
					axis.AddChild(new C.Crosses { Val = C.CrossesValues.Maximum });
				}
				else
				{
					axis.RemoveAllChildren<C.Delete>();
					axis.AddChild(new C.Delete { Val = true });
				}
				PlotArea.AddChild(axis);
			}
			foreach (uint id in newIds)
				group.AddChild(new C.AxisId { Val = id });
			primary.InsertAfterSelf(group);
			return group;
		}
	}

	public class SeriesCollection
	{
		private readonly Chart _chart;

		internal SeriesCollection(Chart chart)
		{
			_chart = chart;
		}

		/// <summary>The series of all groups, in the order they stand in the chart.</summary>
		public Series this[int index]
		{
			get
			{
				var series = _chart.PlotArea.Descendants().OfType<OpenXmlCompositeElement>().Where(e => e.LocalName == "ser").ToList();
				return new Series(_chart, series[index]);
			}
		}
	}

	public class AxisCollection : IEnumerable<Axis>
	{
		private readonly Chart _chart;
		private readonly AxisGroup _group;

		internal AxisCollection(Chart chart, AxisGroup group)
		{
			_chart = chart;
			_group = group;
		}

		public IEnumerator<Axis> GetEnumerator()
		{
			return _chart.Axes(_chart.Group(_group)).Select(a => new Axis(_chart, a)).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}

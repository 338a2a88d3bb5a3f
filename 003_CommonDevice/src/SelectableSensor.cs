/*
 * Offers one sensor slot for selection, linked to an enforcer bottle by EnforcerBottleIndex;
 * setting Selected raises SelectionChanged every time, even when the value does not change.
 */
namespace CommonDevice
{
	/// <summary>
	/// Selectable sensor.
	/// </summary>
	public class SelectableSensor
	{
		private bool _Selected = false;

		public int EnforcerBottleIndex { get; set; }
		public string Label { get; set; }
		public string Number { get; set; }
		public int SensorSlot { get; set; }
		public delegate void HandleSelectionChanged(SelectableSensor s);
		public event HandleSelectionChanged SelectionChanged;

		public bool Selected
		{
			get
			{
				return _Selected;
			}
			set
			{
				_Selected = value;
				if (SelectionChanged != null)
				{
					SelectionChanged(this);
				}
			}
		}
	}
}

/*
 * Pairs a model number with a display label; DeviceType.ModelName looks up entries by Model.
 */
namespace CommonComms
{
    public class ModelOptions
    {
        public int Model { get; set; }
        public string Label { get; set; }
    }
}

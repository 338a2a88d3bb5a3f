namespace Compliance.Droid {
    
    
    /// <summary>
    ///  AAPT generated file. DO NOT MODIFY - UPDATE BY RE-COMPILING THE PROJECT
    /// </summary>
    public partial class Resource {
        public partial class Styleable {
            
            private Styleable() {
            }
        }
        /// <summary>
        /// Identifiers for XML resources; each constant is a hex resource value written in decimal,
        /// for example 0x7f1d0000 is 2131820544.
        /// </summary>
        public class Xml {
            // aapt resource value: 0x7f1d0000
            public const int device_filter = 2131820544;
            
            // aapt resource value: 0x7f1d0001
            public const int image_share_filepaths = 2131820545;
            
            // aapt resource value: 0x7f1d0002
            public const int positive_keyboard = 2131820546;
            
            // aapt resource value: 0x7f1d0003
            public const int positive_keyboard2 = 2131820547;
            
            // aapt resource value: 0x7f1d0004
            public const int special_keyboard = 2131820548;
            
            // aapt resource value: 0x7f1d0005
            public const int special_keyboard2 = 2131820549;
            
            // aapt resource value: 0x7f1d0006
            public const int standalone_badge = 2131820550;
            
            // aapt resource value: 0x7f1d0007
            public const int standalone_badge_gravity_bottom_end = 2131820551;
            
            // aapt resource value: 0x7f1d0008
            public const int standalone_badge_gravity_bottom_start = 2131820552;
            
            // aapt resource value: 0x7f1d0009
            public const int standalone_badge_gravity_top_start = 2131820553;
            
            // aapt resource value: 0x7f1d000a
            public const int standalone_badge_offset = 2131820554;
            
            // aapt resource value: 0x7f1d000b
            public const int xamarin_essentials_fileprovider_file_paths = 2131820555;
            
            /// <summary>
            /// Runs once before any constant here is read, so the runtime can remap the identifiers
            /// when resources from several packages are merged.
            /// </summary>
            static Xml() {
                // Without this refresh, a value baked in at build time could disagree with the
                // final resource table.
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }
            
            /// <summary>
            /// Private constructor: the class only holds constants and is never instantiated.
            /// </summary>
            private Xml() {
            }
        }
    }
}

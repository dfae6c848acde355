namespace GarvoNia.Common.Properties {
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("GarvoNia.Common.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string DDMMYYhhmmss {
            get {
                return ResourceManager.GetString("DDMMYYhhmmss", resourceCulture);
            }
        }
        
        internal static string MMDDYYhhmmss {
            get {
                return ResourceManager.GetString("MMDDYYhhmmss", resourceCulture);
            }
        }
        
        internal static string hhmmssElapsed {
            get {
                return ResourceManager.GetString("hhmmssElapsed", resourceCulture);
            }
        }
        
        internal static string hoursElapsed {
            get {
                return ResourceManager.GetString("hoursElapsed", resourceCulture);
            }
        }
        
        internal static string minutesElapsed {
            get {
                return ResourceManager.GetString("minutesElapsed", resourceCulture);
            }
        }
        
        internal static string secondsElapsed {
            get {
                return ResourceManager.GetString("secondsElapsed", resourceCulture);
            }
        }
    }
}

/*
 * Serves bitmap images from this assembly's embedded resources through static properties. The
 * ResourceManager getter builds one manager on first use, with its base name taken from Messages,
 * and caches it in a static field. Each image property asks that manager for an object by a key,
 * also taken from Messages, and casts the result to Bitmap. Every lookup passes Culture; while
 * Culture is null, the manager uses the current thread's UI culture.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Resources;
#pragma warning disable 1591
namespace App {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources2 {
        /// <summary>
        /// Null until the first ResourceManager read, then reused by every lookup.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        /// Stays null unless Culture is set.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Resources2() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                // Only a call that finds the field still null builds a manager; later calls return
                // the cached one.
                if (object.ReferenceEquals(Resources2.resourceMan, (global::System.Resources.ResourceManager)null)) {
                    // Resources are searched in the assembly that defines Resources2.
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager(Messages.c3bceccc6d0e1649748d532a885b15ccd(7413), typeof(Resources2).Assembly);
                    Resources2.resourceMan = temp;
                }
                return Resources2.resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return Resources2.resourceCulture;
            }
            // Affects only lookups made after the assignment; bitmaps already returned are
            // unchanged.
            set {
                Resources2.resourceCulture = value;
            }
        }
        
        internal static global::System.Drawing.Bitmap Convert {
            get {
                object obj = Resources2.ResourceManager.GetObject(Messages.c3bceccc6d0e1649748d532a885b15ccd(7484), Resources2.resourceCulture);
                // A key with no resource gives null, which casts to a null Bitmap; a stored object
                // of another type throws InvalidCastException.
                return (global::System.Drawing.Bitmap)obj;
            }
        }
        
        internal static global::System.Drawing.Bitmap Convert1 {
            get {
                object obj = Resources2.ResourceManager.GetObject(Messages.c3bceccc6d0e1649748d532a885b15ccd(7499), Resources2.resourceCulture);
                return (global::System.Drawing.Bitmap)obj;
            }
        }
        
        internal static global::System.Drawing.Bitmap Convert2 {
            get {
                object obj = Resources2.ResourceManager.GetObject(Messages.c3bceccc6d0e1649748d532a885b15ccd(7516), Resources2.resourceCulture);
                return (global::System.Drawing.Bitmap)obj;
            }
        }
        
        internal static global::System.Drawing.Bitmap Upgrade {
            get {
                // Same lookup and cast as Convert, with its own key.
                object obj = Resources2.ResourceManager.GetObject(Messages.c3bceccc6d0e1649748d532a885b15ccd(7533), Resources2.resourceCulture);
                return (global::System.Drawing.Bitmap)obj;
            }
        }
    }
}
#pragma warning restore 1591

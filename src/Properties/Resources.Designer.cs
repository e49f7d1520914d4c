using System.Resources;
using System.Globalization;
using System.ComponentModel;
using System.CodeDom.Compiler;

namespace JIGPuzzles.Properties {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Resources {
        private static System.Resources.ResourceManager resourceMan;
        private static System.Globalization.CultureInfo resourceCulture;
        public Resources() {
        }

        [System.ComponentModel.EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        public static System.Resources.ResourceManager ResourceManager {
            get {
                if (resourceMan == null) {
                    resourceMan = new System.Resources.ResourceManager("JIGPuzzles.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        [System.ComponentModel.EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        public static System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        public static string AppName {
            get {
                return ResourceManager.GetString("AppName", resourceCulture);
            }
        }
        public static string B_Comp {
            get {
                return ResourceManager.GetString("B_Comp", resourceCulture);
            }
        }
        public static string B_Disa {
            get {
                return ResourceManager.GetString("B_Disa", resourceCulture);
            }
        }
        public static string B_Hint {
            get {
                return ResourceManager.GetString("B_Hint", resourceCulture);
            }
        }
        public static string B_Open {
            get {
                return ResourceManager.GetString("B_Open", resourceCulture);
            }
        }
        public static string B_Puzzl {
            get {
                return ResourceManager.GetString("B_Puzzl", resourceCulture);
            }
        }
        public static string B_Ref {
            get {
                return ResourceManager.GetString("B_Ref", resourceCulture);
            }
        }
        public static string E_Load {
            get {
                return ResourceManager.GetString("E_Load", resourceCulture);
            }
        }
        public static string E_Play {
            get {
                return ResourceManager.GetString("E_Play", resourceCulture);
            }
        }
        public static string M_10min {
            get {
                return ResourceManager.GetString("M_10min", resourceCulture);
            }
        }
        public static string M_15min {
            get {
                return ResourceManager.GetString("M_15min", resourceCulture);
            }
        }
        public static string M_1min {
            get {
                return ResourceManager.GetString("M_1min", resourceCulture);
            }
        }
        public static string M_3min {
            get {
                return ResourceManager.GetString("M_3min", resourceCulture);
            }
        }
        public static string M_5min {
            get {
                return ResourceManager.GetString("M_5min", resourceCulture);
            }
        }
        public static string M_Cir {
            get {
                return ResourceManager.GetString("M_Cir", resourceCulture);
            }
        }
        public static string M_Curv {
            get {
                return ResourceManager.GetString("M_Curv", resourceCulture);
            }
        }
        public static string M_Del {
            get {
                return ResourceManager.GetString("M_Del", resourceCulture);
            }
        }
        public static string M_Line {
            get {
                return ResourceManager.GetString("M_Line", resourceCulture);
            }
        }
        public static string M_LTime {
            get {
                return ResourceManager.GetString("M_LTime", resourceCulture);
            }
        }
        public static string M_Media {
            get {
                return ResourceManager.GetString("M_Media", resourceCulture);
            }
        }
        public static string M_Piec {
            get {
                return ResourceManager.GetString("M_Piec", resourceCulture);
            }
        }
        public static string M_Play {
            get {
                return ResourceManager.GetString("M_Play", resourceCulture);
            }
        }
        public static string M_PSize {
            get {
                return ResourceManager.GetString("M_PSize", resourceCulture);
            }
        }
        public static string M_PStyle {
            get {
                return ResourceManager.GetString("M_PStyle", resourceCulture);
            }
        }
        public static string M_Sendto {
            get {
                return ResourceManager.GetString("M_Sendto", resourceCulture);
            }
        }
        public static string M_SendtoDel {
            get {
                return ResourceManager.GetString("M_SendtoDel", resourceCulture);
            }
        }
        public static string M_SetMulti {
            get {
                return ResourceManager.GetString("M_SetMulti", resourceCulture);
            }
        }
        public static string M_SetSingle {
            get {
                return ResourceManager.GetString("M_SetSingle", resourceCulture);
            }
        }
        public static string M_Start {
            get {
                return ResourceManager.GetString("M_Start", resourceCulture);
            }
        }
        public static string M_Unlim {
            get {
                return ResourceManager.GetString("M_Unlim", resourceCulture);
            }
        }
        public static string T_BCol {
            get {
                return ResourceManager.GetString("T_BCol", resourceCulture);
            }
        }
        public static string T_BSet {
            get {
                return ResourceManager.GetString("T_BSet", resourceCulture);
            }
        }
        public static string T_Comp {
            get {
                return ResourceManager.GetString("T_Comp", resourceCulture);
            }
        }
        public static string T_Disa {
            get {
                return ResourceManager.GetString("T_Disa", resourceCulture);
            }
        }
        public static string T_Hint {
            get {
                return ResourceManager.GetString("T_Hint", resourceCulture);
            }
        }
        public static string T_Loop {
            get {
                return ResourceManager.GetString("T_Loop", resourceCulture);
            }
        }
        public static string T_Mute {
            get {
                return ResourceManager.GetString("T_Mute", resourceCulture);
            }
        }
        public static string T_Open {
            get {
                return ResourceManager.GetString("T_Open", resourceCulture);
            }
        }
        public static string T_Play {
            get {
                return ResourceManager.GetString("T_Play", resourceCulture);
            }
        }
        public static string T_Playrate {
            get {
                return ResourceManager.GetString("T_Playrate", resourceCulture);
            }
        }
        public static string T_Position {
            get {
                return ResourceManager.GetString("T_Position", resourceCulture);
            }
        }
        public static string T_PSize {
            get {
                return ResourceManager.GetString("T_PSize", resourceCulture);
            }
        }
        public static string T_Puse {
            get {
                return ResourceManager.GetString("T_Puse", resourceCulture);
            }
        }
        public static string T_Puzzl {
            get {
                return ResourceManager.GetString("T_Puzzl", resourceCulture);
            }
        }
        public static string T_Ref {
            get {
                return ResourceManager.GetString("T_Ref", resourceCulture);
            }
        }
        public static string T_Scen {
            get {
                return ResourceManager.GetString("T_Scen", resourceCulture);
            }
        }
        public static string T_Speed {
            get {
                return ResourceManager.GetString("T_Speed", resourceCulture);
            }
        }
        public static string T_STime {
            get {
                return ResourceManager.GetString("T_STime", resourceCulture);
            }
        }
        public static string T_Stop {
            get {
                return ResourceManager.GetString("T_Stop", resourceCulture);
            }
        }
        public static string T_Time {
            get {
                return ResourceManager.GetString("T_Time", resourceCulture);
            }
        }
        public static string T_Unmute {
            get {
                return ResourceManager.GetString("T_Unmute", resourceCulture);
            }
        }
        public static string T_Video {
            get {
                return ResourceManager.GetString("T_Video", resourceCulture);
            }
        }
        public static string T_Volum {
            get {
                return ResourceManager.GetString("T_Volum", resourceCulture);
            }
        }
        public static string W_Time {
            get {
                return ResourceManager.GetString("W_Time", resourceCulture);
            }
        }
    }
}

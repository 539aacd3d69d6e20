/*
 * Holds the shared data for construction sections. There are serializable material layers, fixed
 * per-kind name arrays, standard surface build-ups chosen by key, and the serializable option set
 * saved for a section. DrawingText turns known Arabic material terms and unit words into English
 * and refuses text that still holds Arabic, so text placed in a section stays English. Surface
 * hands out fresh layer lists that can fill the Left and Right lists of SectionOptions.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace Valbeno.OfficeTools
{
    /// <summary>
    /// DataContractSerializer writes only DataMember members and doesn't run the constructor when
    /// reading, so a deserialized layer gets its values only from the stored properties.
    /// </summary>
    [DataContract]
    internal sealed class SectionMaterial
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Size { get; set; }
        /// <summary>
        /// A number for each layer, such as 6.0 for pavers and 15.0 for an aggregate base in
        /// Surface.
        /// </summary>
        [DataMember]
        public double Cm { get; set; }

        internal SectionMaterial(string name, string size, double cm)
        {
            Name = name;
            Size = size;
            Cm = cm;
        }
    }

    internal static class SectionLibrary
    {
        /// <summary>
        /// The character class covers U+0600 to U+08FF plus the presentation-form ranges U+FB50 to
        /// U+FDFF and U+FE70 to U+FEFF. One such character anywhere is enough for a match.
        /// </summary>
        private static readonly Regex Arabic = new Regex("[\u0600-\u08FF\uFB50-\uFDFF\uFE70-\uFEFF]");
        /// <summary>
        /// Names, References and ProjectFiles hold 14 entries each. The library window reads Names
        /// at kinds 11 to 13.
        /// </summary>
        internal static readonly string[] Names = { "PALM PLANTING", "TREE PLANTING", "SHRUB PLANTING", "GROUND COVER PLANTING", "TURF INSTALLATION", "INTERLOCK PAVING", "BASALT PAVING", "FOUR-POST PERGOLA", "DINING TABLE AND CHAIRS", "OUTDOOR SWING", "CIRCULAR FOUNTAIN BASIN", "SPIKE-MOUNTED ACCENT LIGHT", "SURFACE-MOUNTED SPOTLIGHT", "LINEAR LED STRIP" };
        internal static readonly string[] References = { "https://ask.ifas.ufl.edu/publication/EP001", "https://extension.umd.edu/resource/planting-tree-or-shrub", "https://ask.ifas.ufl.edu/publication/EP390", "https://extension.psu.edu/planting-ornamentals", "https://extension.umn.edu/garden-and-home/yard-and-garden/lawns-and-landscapes-in-minnesota/seeding-and-sodding-home-lawns", "https://www.cmha.org/resource/pav-tec-002/", "https://www.cmha.org/resource/pav-tec-010/", "https://www.strongtie.com/retrofitpostbases_postbases/apvb_base/p/apvb", "https://www.landscapeforms.com/products", "https://www.kompan.com/en/au/p/nro922", "https://www.oase.com/en-US/pond-and-water-garden/fountain-basin-plumbing-kit-single", "https://www.fxl.com/sites/fxl.com/files/fx_luminaire_pinnacle_pa-40_accent_light.pdf", "https://hunzalighting.com/download/nps-spot-light-nps-l-installation-instructions-usa/", "https://www.kelvix.com/media/installation-docs/Channels-Installation-Instructions.pdf" };
        internal static readonly string[] ProjectFiles = { "مبادئ تثبيت النخلة من مرجع جامعة فلوريدا", "Details (1).dwg — تثبيت الأشجار", "planting details.dwg", "planting details.dwg", "Details (1).dwg — قطاعات النجيل", "sections.dwg — تنظيم طبقات القطاع", "sections 2.dwg — بلاطات بازلت 100 × 100 × 60 مم", "pergola sec.dwg — مخطط وقطاع عمود خشبي وصفيحة تثبيت", "بلان توزيع الكراسي وقطاع الطاولة", "قطاع تخطيطي — مسافات الأمان حسب كتالوج اللعبة", "water sec.dwg — فوهة وحافة الحوض ومدخل المياه", "Staked fixture and cable section", "Adjustable mounting bracket and base", "Cross-section through channel and diffuser" };
        /// <summary>
        /// Six labels, the same count as the keys 0 to 5 that Surface answers; key 0 falls to its
        /// empty default.
        /// </summary>
        internal static readonly string[] Surfaces = { "تربة موقع", "إنترلوك فوق طبقة أساس", "إنترلوك فوق خرسانة (مثال المستخدم)", "Basalt paver", "Natural turf", "GROUND COVER PLANTING" };

        internal static bool HasArabic(string value)
        {
            // A null or empty value returns false without running the regex.
            return !string.IsNullOrEmpty(value) && Arabic.IsMatch(value);
        }

        internal static string DrawingText(string value)
        {
            // Blank or whitespace input yields an empty string instead of an error, so an empty
            // size field passes.
            if (string.IsNullOrWhiteSpace(value)) return "";
            // Each known Arabic term is replaced by its English pair, in array order. The unit
            // pairs carry a leading space, so a number followed by the Arabic centimetre word
            // becomes, for example, "20 cm".
            foreach (Tuple<string, string> pair in new[] { Tuple.Create("مخلوط تربة زراعية", "Planting soil mix"), Tuple.Create("تربة زراعية محسّنة", "Amended planting soil"), Tuple.Create("حصى صرف حسب المواصفة", "Drainage gravel per specification"), Tuple.Create("إنترلوك", "Concrete interlocking paver"), Tuple.Create("رمل فرشة", "Bedding sand"), Tuple.Create("أساس ركام مدموك", "Compacted aggregate base"), Tuple.Create("خرسانة عادية", "Plain concrete"), Tuple.Create("بازلت", "Basalt paver"), Tuple.Create("مونة تثبيت", "Bedding mortar"), Tuple.Create("طبقة أساس حسب المشروع", "Base course per specification"), Tuple.Create("نجيل طبيعي", "Natural turf"), Tuple.Create(" مم", " mm"), Tuple.Create(" سم", " cm") })
                value = value.Replace(pair.Item1, pair.Item2);
            // Any Arabic left after replacement, such as an unlisted material name, throws an
            // ArgumentException with a user-facing message. Callers must be ready to catch it.
            if (HasArabic(value)) throw new ArgumentException("اكتب اسم الخامة ومقاسها بالإنجليزي ليظهر في القطاع.");
            return value;
        }

        internal static List<SectionMaterial> Surface(int key)
        {
            // Each call returns a new list, so a caller can edit the layers without touching other
            // sections. Layers run from the surface down: key 1 totals 6 + 2.5 + 15 = 23.5 and key
            // 2 totals 6 + 5 + 20 = 31.
            switch (key)
            {
                case 1:
                    return new List<SectionMaterial>
                    {
                        new SectionMaterial("Concrete interlocking paver", "200 x 100 mm", 6.0),
                        new SectionMaterial("Bedding sand", "", 2.5),
                        new SectionMaterial("Compacted aggregate base", "", 15.0)
                    };
                case 2:
                    return new List<SectionMaterial>
                    {
                        new SectionMaterial("Concrete interlocking paver", "200 x 100 mm", 6.0),
                        new SectionMaterial("Bedding sand", "", 5.0),
                        new SectionMaterial("Plain concrete", "", 20.0)
                    };
                case 3:
                    return new List<SectionMaterial>
                    {
                        new SectionMaterial("Basalt paver", "100 x 100 mm", 6.0),
                        new SectionMaterial("Bedding mortar", "", 3.0),
                        new SectionMaterial("Base course per specification", "", 15.0)
                    };
                case 4:
                    return new List<SectionMaterial>
                    {
                        new SectionMaterial("Natural turf", "", 3.0),
                        new SectionMaterial("Planting soil mix", "", 20.0)
                    };
                case 5:
                    return new List<SectionMaterial> { new SectionMaterial("Planting soil mix", "", 30.0) };
                // Any other key, including 0 and negative values, yields an empty list instead of
                // an error.
                default:
                    return new List<SectionMaterial>();
            }
        }
    }

    /// <summary>
    /// The fields are internal, but DataContractSerializer still writes them because they carry
    /// DataMember. Adding a field without the attribute leaves it out of saved options.
    /// </summary>
    [DataContract]
    internal sealed class SectionOptions
    {
        [DataMember]
        internal int Kind;
        [DataMember]
        internal int SleeveSide;
        [DataMember]
        internal int Style;
        [DataMember]
        internal int Count;
        [DataMember]
        internal string ItemName;
        [DataMember]
        internal string ItemCode;
        [DataMember]
        internal string SoilName;
        /// <summary>
        /// EmitDefaultValue false leaves PlantProfile and PlantIdentity out of the output when they
        /// are null, so options without a plant profile store no such entries, and they read back
        /// as null.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        internal string PlantProfile;
        [DataMember(EmitDefaultValue = false)]
        internal string PlantIdentity;
        [DataMember]
        internal double StemDiameter;
        [DataMember]
        internal double Spread;
        [DataMember]
        internal double Width;
        [DataMember]
        internal double Depth;
        [DataMember]
        internal double Height;
        [DataMember]
        internal double RootWidth;
        [DataMember]
        internal double RootDepth;
        [DataMember]
        internal double SoilCm;
        [DataMember]
        internal double LeftWidth;
        [DataMember]
        internal double RightWidth;
        [DataMember]
        internal double SleeveMm;
        [DataMember]
        internal double PipeMm;
        [DataMember]
        internal double CoverCm;
        [DataMember]
        internal double PostCm;
        [DataMember]
        internal double FootWidthCm;
        [DataMember]
        internal double FootDepthCm;
        [DataMember]
        internal bool Brace;
        /// <summary>
        /// Left and Right have no initializer, so they stay null until assigned, for example with a
        /// list returned by Surface.
        /// </summary>
        [DataMember]
        internal List<SectionMaterial> Left;
        [DataMember]
        internal List<SectionMaterial> Right;
    }
}

// Stand-in for GstarCAD 2025's .NET API (GcMgd.dll), written for this project: assembly attributes.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("gcad")]

// Stand-in for GstarCAD 2025's .NET API, written for this project: namespaces the project's files import or
// alias without using any type from them. Each holds only a marker so that the name exists.
namespace Gssoft.Gscad.DatabaseServices.Filters { class Marker { } }
namespace Gssoft.Gscad.DatabaseServices.Text { class Marker { } }
namespace Gssoft.Gscad.DatabaseServices.FilterOperator.RelationalOperator { class Marker { } }
namespace Gssoft.Gscad.Geometry.Rectangle { class Marker { } }

// Stand-in for GstarCAD 2025's .NET API, written for this project: namespaces the project's files import or
// alias without using any type from them. Each holds only a placeholder type so that the name exists.
namespace Gssoft.Gscad.DatabaseServices.Filters { class NameOnly { } }
namespace Gssoft.Gscad.DatabaseServices.Text { class NameOnly { } }
namespace Gssoft.Gscad.DatabaseServices.FilterOperator.RelationalOperator { class NameOnly { } }
namespace Gssoft.Gscad.Geometry.Rectangle { class NameOnly { } }

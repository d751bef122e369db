/*
 * Three named export formats, valued 0, 1 and 2 in declaration order.
 */
namespace Brarira.Framework
{
	public enum ExportFormat
	{
		Sql,
		Csv,
		Xml
	}
}

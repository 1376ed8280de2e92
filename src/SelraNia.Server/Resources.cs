namespace SelraNia.Server
{
	/// <summary>The server's own texts. DuplicationSuspects is the HTML page attached to a task whose details look like other items
	/// (TaskLogic.PerformDuplicationCheck fills its [..] placeholders).</summary>
	internal static class Resources
	{
		internal static string DuplicationSuspects
		{
			get
			{
				return "<!DOCTYPE html>\r\n<html dir=\"[DIR]\">\r\n<head>\r\n<meta charset=\"utf-8\" />\r\n<title>[TITLE]</title>\r\n" +
					"<style>body { font-family: Arial, sans-serif; } table { border-collapse: collapse; width: 100%; } " +
					"th, .cell1 { border: 1px solid #c0c0c0; padding: 4px; text-align: start; }</style>\r\n</head>\r\n<body>\r\n" +
					"<img src=\"[LOGO]\" alt=\"\" />\r\n<h2>[TITLE]</h2>\r\n<table>\r\n<tr><th>[COL_ID]</th><th>[COL_SUBJECT]</th></tr>\r\n" +
					"[TABLE_ROWS]</table>\r\n</body>\r\n</html>\r\n";
			}
		}
	}
}

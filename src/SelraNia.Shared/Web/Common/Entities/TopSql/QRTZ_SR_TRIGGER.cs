/*
 * Maps QRTZ_SR_TRIGGERS rows keyed by a caller-supplied TRIGGER_NAME, reading only that name and
 * its TRIGGER_STATE.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("QRTZ_SR_TRIGGERS")]
	[PrimaryKey("TRIGGER_NAME", AutoIncrement = false)]
	public class QRTZ_SR_TRIGGER
	{
		public string TRIGGER_NAME { get; set; }
		public string TRIGGER_STATE { get; set; }
	}
}

/*
 * Checks the calculated-field logic on templates and items built by hand, with no database.
 * Templates() registers four formulas. The first test runs CalculatorEngine.GetCalculatedItems
 * over an order with two lines. The others call CalculatedFieldsLogic.GetCalculatedValue directly
 * with a single formula, covering rounding, parent and calculated operands, and exit points.
 */
using System.Collections.Generic;
using SelraNia.Common.Types;
using SelraNia.Server.Calculations;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using Xunit;

namespace SelraNia.Server.Tests
{
	// CalculateItemFromClient / SaveItem recalculate an item's calculated fields (CalculatorEngine);
	// CalculateFieldValue calculates one field as the user types (CalculatedFieldsLogic).
	public class CalculationTests
	{
		/// <summary>
		/// Order and Line are template IDs, and the constants on the next line are field IDs.
		/// </summary>
		private const long Order = 10, Line = 20;
		private const long Rate = 1, Total = 2, Size = 3, Note = 4, Price = 7, LineAmount = 8;

		private static TemplatesFields Templates()
		{
			TemplatesFields templates = new TemplatesFields();
			// [AB_7] is the line's own Price and [ABP_1] the parent's Rate, so a line's amount
			// needs its order. For example, 2.5 * 4 = 10 and 3 * 4 = 12.
			AddFormula(templates, Line, LineAmount, "[AB_7] * [ABP_1]");
			// [ABC_8] gathers the sub items' LineAmount: (10 + 12) / 3 = 7.333…, rounded to 7.33.
			AddFormula(templates, Order, Total, "ROUND(SUM([ABC_8]) / 3, 2)");
			// Reads Total, so Total has to be calculated first: 7.33 > 7 gives 'big'.
			AddFormula(templates, Order, Size, "IF([AB_2] > 7, 'big', 'small')");
			AddFormula(templates, Order, Note, "[AB_1] + 1");
			return templates;
		}

		private static void AddFormula(TemplatesFields templates, long templateID, long fieldID, string formula)
		{
			FieldsRelation relation = new FieldsRelation { TemplateID = templateID, FieldID = fieldID, Formula = formula, Enabled = true };
			templates.FieldRelations.Add(relation);
			// The key is "templateID_fieldID". GetCalculatedValue is handed this dictionary to
			// find the formula of another calculated field.
			templates.FieldsRelationsDic[templateID + "_" + fieldID] = relation;
		}

		private static Item NewItem(long docID, long templateID, params FieldValue[] values)
		{
			Item item = new Item(templateID) { DocID = docID };
			item.FieldsValues.AddRange(values);
			return item;
		}

		private static string ValueOf(Item item, long fieldID)
		{
			// Gives null when the item has no value for the field, so a calculation that never ran
			// fails its assert.
			FieldValue value = item.FieldsValues.Find(fv => fv.FieldID == fieldID);
			return value == null ? null : value.Value;
		}

		[Fact]
		public void Engine_CalculatesSubItemsThenTheItem_AndKeepsManualValues()
		{
			Item order = NewItem(100, Order,
				new FieldValue { FieldID = Rate, Value = "4" },
				new FieldValue { FieldID = Note, Value = "typed by hand", IsManualCalc = true });
			order.SubItems.Add(NewItem(101, Line, new FieldValue { FieldID = Price, Value = "2.5" }));
			order.SubItems.Add(NewItem(102, Line, new FieldValue { FieldID = Price, Value = "3" }));

			List<Item> changed = new CalculatorEngine(new DelegateWrapper(), Templates(), null, false)
				.GetCalculatedItems(order, null, false, false);

			Assert.Equal("10", ValueOf(order.SubItems[0], LineAmount));
			Assert.Equal("12", ValueOf(order.SubItems[1], LineAmount));
			Assert.Equal("7.33", ValueOf(order, Total));
			Assert.Equal("big", ValueOf(order, Size));
			Assert.Equal("typed by hand", ValueOf(order, Note));
			Assert.Equal(new long[] { 100, 101, 102 }, changed.ConvertAll(i => i.DocID));
		}

		// ROUNDUP and ROUNDDOWN round the value asked, not its binary error, and away from or toward zero.
		[Fact]
		public void FieldLogic_RoundsUpAndDownToTheDigitsAsked()
		{
			Item item = NewItem(100, Order);
			HashSet<long> calcFieldsSet = null;
			bool hasExternalOperand = false;

			string value = new CalculatedFieldsLogic(new TemplatesFields(), null, null, false, null).GetCalculatedValue(1, 5, item,
				"ROUNDUP(1.1, 2) & ' ' & ROUNDDOWN(2.3, 2) & ' ' & ROUNDUP(-1.11, 1)", new Dictionary<long, Field>(),
				new Dictionary<string, FieldsRelation>(), ref calcFieldsSet, new Dictionary<long, Item>(), ref hasExternalOperand);

			Assert.Equal("1.1 2.3 -1.2", value);
		}

		[Fact]
		public void FieldLogic_ReadsTheParentAndCalculatesAnotherCalculatedFieldFirst()
		{
			TemplatesFields templates = Templates();
			Item order = NewItem(100, Order, new FieldValue { FieldID = Rate, Value = "4" });
			Item line = NewItem(101, Line, new FieldValue { FieldID = Price, Value = "2.5" });
			line.ParentItems.Add(new ParentItem(order));
			Dictionary<long, Item> itemsDic = new Dictionary<long, Item> { { 100, order }, { 101, line } };
			HashSet<long> calcFieldsSet = null;
			bool hasExternalOperand = false;

			// [AB_8] is itself calculated: its formula comes from FieldsRelationsDic and gives 2.5
			// * 4 = 10 using the parent in itemsDic, and 10 / 3 rounds to 3.3. [ABP_1] is the
			// parent's Rate, 4.
			string value = new CalculatedFieldsLogic(templates, null, null, false, null).GetCalculatedValue(1, 99, line,
				"ROUND([AB_8] / 3, 1) & ' of ' & [ABP_1]", new Dictionary<long, Field>(), templates.FieldsRelationsDic,
				ref calcFieldsSet, itemsDic, ref hasExternalOperand);

			Assert.Equal("3.3 of 4", value);
			Assert.False(hasExternalOperand);
		}

		// A formula that names an exit point ([AB_FUNC_…]) is handed to it.
		[Fact]
		public void FieldLogic_HandsExitPointFormulasToTheExitPoint()
		{
			Item item = NewItem(100, Order);
			HashSet<long> calcFieldsSet = null;
			bool hasExternalOperand = false;
			// Echoes whatever formula it receives, so the result shows the whole formula reached
			// it unevaluated.
			GetCalculatedValueFromExitPoint exitPoint = (delegateID, fieldID, it, formula) => "from " + formula;

			string value = new CalculatedFieldsLogic(new TemplatesFields(), exitPoint, null, false, null).GetCalculatedValue(1, 5, item,
				"[AB_FUNC_Rates]", new Dictionary<long, Field>(), new Dictionary<string, FieldsRelation>(), ref calcFieldsSet,
				new Dictionary<long, Item>(), ref hasExternalOperand);

			Assert.Equal("from [AB_FUNC_Rates]", value);
			Assert.True(hasExternalOperand);
		}
	}
}

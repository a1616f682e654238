/*
 * Builds a catalogue of text variables from a bill's form metadata, then expands a template
 * containing {key::name} placeholders into text filled with values queried for a set of bill IDs.
 * GetDynamicTextVars builds the catalogue. GetContent splits the template into segments at lines
 * that are exactly "##", and passes each segment through three steps: ParseDynamicText finds
 * placeholders per line, CheckContentVars rejects lines that mix entry entities, and SetLineVars
 * queries data through IQueryService and renders it. GetLineContent and FormatVal do the per-row
 * substitution and display formatting. A failed check stops rendering and returns the untouched
 * template with the offending line numbers.
 */
using Kingdee.BOS.App;
using Kingdee.BOS.IBPM.Contracts;
using Kingdee.BOS.IBPM.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.BusinessEntity;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DependencyRules;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;

namespace Kingdee.BOS.IBPM.App.Core.Common
{
    /// <summary>
    /// Holds no instance fields, so each call depends only on its arguments and the services it
    /// resolves.
    /// </summary>
    public class DynamicTextService : IDynamicTextService
    {
        /// <summary>
        /// Tags a variable as belonging to the bill head. CheckContentVars and SetLineVars compare
        /// Type against these two constants, so they must match the values assigned here.
        /// </summary>
        private const string VarTypeBillHead = "BillHead";
        private const string VarTypeBillEntry = "BillEntry";
        /// <summary>
        /// Returns one variable per usable field of the bill head and entry entities, or an empty
        /// array when the metadata is null or has no entities. A field on another kind of entity is
        /// skipped entirely.
        /// </summary>
        public DynamicTextVar[] GetDynamicTextVars(Context ctx, BusinessInfo billBiz)
        {
            // 检索单据主体和单据体的所有字段，组合字段健值对作为文本变量健值对
            if (billBiz == null || billBiz.Entrys.IsEmpty())
            {
                return new DynamicTextVar[0];
            }
            List<DynamicTextVar> lstDynamicTextVar = new List<DynamicTextVar>();

            // Assigned by every branch that reaches the field loop, so a skipped entity never
            // leaks its name or type into later variables.
            List<Entity> allEntitys = billBiz.Entrys;
            string entityName = string.Empty;
            string varType = string.Empty;
            BaseDataField baseDataField;
            string varTextKey;
            DynamicTextVar var;
            foreach (var tmpEntity in allEntitys)
            {
                if (tmpEntity.EntityType == EntityType.Bill)
                {
                    entityName = tmpEntity.Name.ToString();
                    varType = VarTypeBillHead;
                }
                else if (tmpEntity.EntityType == EntityType.BillEntry)
                {
                    entityName = tmpEntity.Name.ToString();
                    varType = VarTypeBillEntry;
                }
                else
                {
                    continue;
                }

                foreach (var tmpField in tmpEntity.Fields)
                {
                    // Multi-select assistant and base data fields and proxy fields are left out,
                    // so no placeholder can be offered for them.
                    if (tmpField is MulAssistantField ||
                        tmpField is MulBaseDataField ||
                        tmpField is ProxyField)
                    {
                        continue;
                    }
                    
                    varTextKey = tmpField.Key;
                    baseDataField = tmpField as BaseDataField;

                    string varText = tmpField.Name.ToString();
                    if (baseDataField != null)
                    {
                        // A base data field is addressed through its display property, so the
                        // query returns readable text rather than an internal id. For example, key
                        // FMaterialId with display name FName becomes FMaterialId.FName.
                        varTextKey = string.Format("{0}.{1}", varTextKey, baseDataField.SrcDisplayFieldName);
                    }
                    // The "key::name" form is what a template writes inside braces.
                    // ParseDynamicText matches it exactly, so renaming a field changes which
                    // placeholders are recognised.
                    string varKeyNameText = string.Format("{0}::{1}", varTextKey, varText);
                    var = new DynamicTextVar
                    {
                        Key = varTextKey,
                        Text = varText,
                        KeyNameText = varKeyNameText,
                        TypeId = tmpEntity.Id,
                        Type = varType,
                        TypeName = entityName,
                        IsNumber = tmpField is DecimalField
                    };

                    lstDynamicTextVar.Add(var);
                }
            }

            return lstDynamicTextVar.ToArray();
        }

        /// <summary>
        /// Expands objParam.DynamicTextStr for the bill IDs in KeyValues. Text before an opening
        /// "##" is rendered with all IDs at once, and each output line repeats per ID. Text between
        /// an opening and a closing "##" is rendered separately for each ID, so each bill's block
        /// of lines stays together.
        /// </summary>
        public ResultInfo<string> GetContent(Context ctx, DynamicTextParam objParam)
        {
            ResultInfo<string> ret;
            // With nothing to resolve, the template is returned as-is and marked successful. The
            // result may be null when objParam itself is null.
            if (objParam == null || objParam.BillMetadata == null || objParam.DynamicTextVars.IsEmpty())
            {
                ret = new ResultInfo<string>();
                ret.Successful = true;
                ret.Result = objParam != null ? objParam.DynamicTextStr : null;
                return ret;
            }

            BusinessInfo billBiz = objParam.BillMetadata.BusinessInfo;
            string formId = billBiz.GetForm().Id;
            // Used as both the selected key column and the filter column of every query, so the
            // IDs in KeyValues must be values of this field.
            string entryPkFieldName = billBiz.Entrys[0].EntryPkFieldName;

            // 确保动态内容只能分布在同一单据体的字段变量，按行拆分
            string[] lineContents = objParam.DynamicTextStr.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            StringBuilder sbAllContent = new StringBuilder(1024);
            StringBuilder sbDynamicTextPart = new StringBuilder(1024);
            bool bIsDynamicRow = false;   // 是否为动态行
            int lineIdx = 0;              // 从第0行开始
            int dynamicRowStartLineIdx = 0;   // 动态及开始行
            int staticRowStartLineIdx = 1;    // 静态行开始行
            foreach (string line in lineContents)
            {
                // Incremented before use, so lineIdx is the 1-based number of the current template
                // line.
                lineIdx++;
                if (line.Equals("##")) // 表单单据体字段变量动态行标记##
                {
                    // A second "##" closes the dynamic block. The lines collected since the
                    // opening marker are rendered once per ID, each call getting a single-element
                    // ID array.
                    if (bIsDynamicRow)    // 动态行结束
                    {
                        bIsDynamicRow = false;
                        var tupleResultWithEnd = ParseDynamicText(billBiz, objParam.DynamicTextVars, sbDynamicTextPart.ToString());

                        string checkResult = CheckContentVars(tupleResultWithEnd.Item1, tupleResultWithEnd.Item2, dynamicRowStartLineIdx);

                        if (!checkResult.IsNullOrEmptyOrWhiteSpace())
                        {
                            ret = new ResultInfo<string>();
                            ret.Successful = false;
                            ret.Message = checkResult;
                            ret.Result = objParam.DynamicTextStr;
                            return ret;
                        }

                        foreach (var tmpId in objParam.KeyValues)
                        {
                            sbAllContent.Append(SetLineVars(ctx, objParam.BillMetadata, objParam.DynamicTextVars,
                                entryPkFieldName, new object[] { tmpId },
                                tupleResultWithEnd.Item1, tupleResultWithEnd.Item2));
                        }
                    }
                    else     // 动态行开始
                    {
                        // An opening "##" first flushes the static text collected before it. If
                        // "##" is the very first line, that text is empty, and SetLineVars still
                        // emits one blank line for it.
                        bIsDynamicRow = true;
                        var tupleResultWithStart = ParseDynamicText(billBiz, objParam.DynamicTextVars, sbDynamicTextPart.ToString());

                        string checkResult = CheckContentVars(tupleResultWithStart.Item1, tupleResultWithStart.Item2, dynamicRowStartLineIdx);

                        if (!checkResult.IsNullOrEmptyOrWhiteSpace())
                        {
                            ret = new ResultInfo<string>();
                            ret.Successful = false;
                            ret.Message = checkResult;
                            ret.Result = objParam.DynamicTextStr;
                            return ret;
                        }

                        sbAllContent.Append(SetLineVars(ctx, objParam.BillMetadata, objParam.DynamicTextVars,
                            entryPkFieldName, objParam.KeyValues,
                            tupleResultWithStart.Item1, tupleResultWithStart.Item2));
                    }

                    sbDynamicTextPart.Clear();
                    // Records the marker's line number, so error positions in the next segment are
                    // counted from it.
                    dynamicRowStartLineIdx = lineIdx;
                }
                else
                {
                    // Lines are rejoined with '\r' so ParseDynamicText can split them again. The
                    // trailing '\r' adds an empty final entry: "a\rb\r" splits into three lines,
                    // and the last renders as a blank line.
                    sbDynamicTextPart.Append(line);
                    sbDynamicTextPart.Append('\r');
                }
            }

            // 处理剩下的动态内容
            if (!sbDynamicTextPart.IsNullOrEmptyOrWhiteSpace())
            {
                var tupleResultWithStart = ParseDynamicText(billBiz, objParam.DynamicTextVars, sbDynamicTextPart.ToString());

                string checkResult = CheckContentVars(tupleResultWithStart.Item1, tupleResultWithStart.Item2, dynamicRowStartLineIdx);

                if (!checkResult.IsNullOrEmptyOrWhiteSpace())
                {
                    ret = new ResultInfo<string>();
                    ret.Successful = false;
                    ret.Message = checkResult;
                    ret.Result = objParam.DynamicTextStr;
                    return ret;
                }

                sbAllContent.Append(SetLineVars(ctx, objParam.BillMetadata, objParam.DynamicTextVars,
                    entryPkFieldName, objParam.KeyValues,
                    tupleResultWithStart.Item1, tupleResultWithStart.Item2));
            }

            // Reached only when every segment passed CheckContentVars.
            ret = new ResultInfo<string>();
            ret.Successful = true;
            ret.Result = sbAllContent.ToString();

            return ret;
        }

        /// <summary>
        /// 解析动态内容
        /// </summary>
        /// <param name="billBiz"></param>
        /// <param name="designDynamicTextVars"></param>
        /// <param name="content"></param>
        /// <returns></returns>
        private Tuple<List<DynamicTextLineVar>, Dictionary<int, string>> ParseDynamicText(BusinessInfo billBiz, DynamicTextVar[] designDynamicTextVars, string content)
        {
            string[] lineContents = content.Split(new char[] { '\r', '\n' });
            var lstDynamicTextLineVar = new List<DynamicTextLineVar>();
            var dicLines = new Dictionary<int, string>(lineContents.Length);
            for (int idx = 0; idx < lineContents.Length; idx++)
            {
                dicLines.Add(idx, lineContents[idx]);
                if (lineContents[idx].IsNullOrEmptyOrWhiteSpace())
                {
                    continue;
                }

                // Splitting on '{' leaves each placeholder at the start of a piece. "Qty
                // {FQty::Quantity} pcs" gives "Qty " and "FQty::Quantity} pcs", and the text
                // before '}' is "FQty::Quantity". The first piece has no '}' and is ignored.
                string[] keyValues = lineContents[idx].Split(new char[] { '{' });
                int endBracketIdx;
                DynamicTextVar var;
                foreach (string keyValue in keyValues)
                {
                    endBracketIdx = keyValue.IndexOf('}');
                    if (endBracketIdx >= 0)
                    {
                        string text = keyValue.Substring(0, endBracketIdx);

                        var = designDynamicTextVars.FirstOrDefault(m => (m.KeyNameText == text));
                        if (var != null)
                        {
                            lstDynamicTextLineVar.Add(new DynamicTextLineVar
                            {
                                LineNo = idx,
                                Key = var.Key,
                                Text = var.Text,
                                TypeId = var.TypeId,
                                Type = var.Type,
                                TypeName = var.TypeName,
                                IsNumber = var.IsNumber
                            });

                            // Amount, price and quantity fields also bring in their control
                            // field's precision column. That column is then selected in the query,
                            // and it counts in the head/entry checks like any other variable.
                            DynamicTextLineVar linkVar = CreateLinkDynamicTextLineVar(billBiz, var.Key, idx);
                            if (linkVar != null)
                            {
                                lstDynamicTextLineVar.Add(linkVar);
                            }
                        }
                    }
                }
            }

            return new Tuple<List<DynamicTextLineVar>, Dictionary<int, string>>(lstDynamicTextLineVar, dicLines);
        }

        /// <summary>
        /// 创建链接的单据字段关联动态文本变量行变量
        /// </summary>
        /// <param name="billBiz"></param>
        /// <param name="srcFieldKey"></param>
        /// <param name="rowIdx"></param>
        /// <returns></returns>
        private DynamicTextLineVar CreateLinkDynamicTextLineVar(BusinessInfo billBiz, string srcFieldKey, int rowIdx)
        {
            var srcBillField = billBiz.GetField(srcFieldKey);

            if (srcBillField is Kingdee.BOS.Core.Metadata.FieldElement.AmountField)
            {
                AmountField amountField = srcBillField as AmountField;
                if (amountField == null || amountField.ControlField == null || amountField.ControlField.Entity == null)
                {
                    return null;
                }
                string type;
                if (amountField.ControlField.Entity.EntityType == EntityType.Bill)
                {
                    type = VarTypeBillHead;
                }
                else if (amountField.ControlField.Entity.EntityType == EntityType.BillEntry)
                {
                    type = VarTypeBillEntry;
                }
                else
                {
                    return null;
                }

                DynamicTextLineVar ret = new DynamicTextLineVar
                {
                    LineNo = rowIdx,
                    Key = string.Format("{0}.{1}", amountField.ControlField.Key, "FAmountDigits"),
                    Text = amountField.ControlField.Name.ToString(),
                    TypeId = amountField.ControlField.Entity.Id,
                    Type = type,
                    TypeName = amountField.ControlField.Entity.Name.ToString()
                };

                return ret;
            }
            else if (srcBillField is PriceField)
            {
                PriceField priceField = srcBillField as PriceField;
                if (priceField == null || priceField.ControlField == null || priceField.ControlField.Entity == null)
                {
                    return null;
                }
                string type;
                if (priceField.ControlField.Entity.EntityType == EntityType.Bill)
                {
                    type = VarTypeBillHead;
                }
                else if (priceField.ControlField.Entity.EntityType == EntityType.BillEntry)
                {
                    type = VarTypeBillEntry;
                }
                else
                {
                    return null;
                }

                DynamicTextLineVar ret = new DynamicTextLineVar
                {
                    LineNo = rowIdx,
                    Key = string.Format("{0}.{1}", priceField.ControlField.Key, "FPriceDigits"),
                    Text = priceField.ControlField.Name.ToString(),
                    TypeId = priceField.ControlField.Entity.Id,
                    Type = type,
                    TypeName = priceField.ControlField.Entity.Name.ToString()
                };

                return ret;
            }
            else if (srcBillField is QtyField)
            {
                QtyField qtyField = srcBillField as QtyField;
                if (qtyField == null || qtyField.ControlField == null || qtyField.ControlField.Entity == null)
                {
                    return null;
                }
                string type;
                if (qtyField.ControlField.Entity.EntityType == EntityType.Bill)
                {
                    type = VarTypeBillHead;
                }
                else if (qtyField.ControlField.Entity.EntityType == EntityType.BillEntry)
                {
                    type = VarTypeBillEntry;
                }
                else
                {
                    return null;
                }

                DynamicTextLineVar ret = new DynamicTextLineVar
                {
                    LineNo = rowIdx,
                    Key = string.Format("{0}.{1}", qtyField.ControlField.Key, "FPrecision"),
                    Text = qtyField.ControlField.Name.ToString(),
                    TypeId = qtyField.ControlField.Entity.Id,
                    Type = type,
                    TypeName = qtyField.ControlField.Entity.Name.ToString()
                };

                return ret;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 检查所有变量内容
        /// </summary>
        /// <param name="listVars"></param>
        /// <param name="dicLines"></param>
        /// <param name="iLineInit"></param>
        /// <returns></returns>
        private string CheckContentVars(List<DynamicTextLineVar> listVars, Dictionary<int, string> dicLines, int iLineInit)
        {
            StringBuilder sbContent = new StringBuilder(520);
            for (int i = 0; i < dicLines.Count; i++)
            {
                if (listVars.Where(m => (m.LineNo == i && m.Type == VarTypeBillEntry)).GroupBy(m => m.TypeId).Count() > 1)
                {
                    sbContent.AppendLine(ResManager.LoadKDString("变量不是同一个单据体的字段！行号：", "002014000007558", SubSystemType.BOS, new object[0]) + (i + 1 + iLineInit).ToString());
                }
            }

            return sbContent.ToString();
        }

        /// <summary>
        /// 设置行内容
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="billMetadata"></param>
        /// <param name="designDynamicTextVars"></param>
        /// <param name="entryPkFieldName"></param>
        /// <param name="ids"></param>
        /// <param name="listVars"></param>
        /// <param name="dicLines"></param>
        private string SetLineVars(Context ctx, FormMetadata billMetadata, DynamicTextVar[] designDynamicTextVars, string entryPkFieldName, object[] ids, List<DynamicTextLineVar> listVars, Dictionary<int, string> dicLines)
        {
            BusinessInfo billBiz = billMetadata.BusinessInfo;
            //单据表格布局信息
            LayoutInfo tableLayout = billMetadata.LayoutInfos[0];
            string formId = billBiz.GetForm().Id;

            StringBuilder sbContent = new StringBuilder(1024);
            int currentLineNo = 0;
            while (currentLineNo < dicLines.Count)
            {
                string line = dicLines[currentLineNo];
                var linevars = listVars.Where(m => m.LineNo == currentLineNo).ToList();

                int allLineVarCount = linevars.Count;
                if (allLineVarCount == 0)
                {
                    sbContent.AppendLine(line);

                    currentLineNo++;

                    continue;
                }

                int headLineVarCount = linevars.Count(m => m.Type == VarTypeBillHead);
                if (allLineVarCount == headLineVarCount)
                {
                    // Only the next line's entry variables trigger pairing. A head-only line
                    // followed by static text or another head line falls through to the
                    // single-line branch.
                    if (listVars.Count(m => m.LineNo == currentLineNo + 1 && m.Type == VarTypeBillEntry) > 0)
                    {
                        // 行变量都是单据头，但下一行变量有单据体，则该行变量为单据头字段，下一行以单据体数据进行替换

                        // 1.1 汇总单据头及下一行变量
                        var lstAllLineVar = new List<string>();
                        lstAllLineVar.AddRange(linevars.Select(m => m.Key));
                        lstAllLineVar.AddRange(listVars.Where(m => m.LineNo == currentLineNo + 1).Select(m => m.Key));
                        // One query serves both lines, so keys used on both lines are selected
                        // only once.
                        lstAllLineVar = lstAllLineVar.Distinct().ToList();

                        // 1.2 调用Query获取所有单据数据
                        string aims = string.Format("{0},{1}", entryPkFieldName, string.Join(",", lstAllLineVar.ToArray()));
                        // IDs are quoted, with embedded single quotes doubled. An ID of O'B
                        // becomes 'O''B' in the IN list.
                        string filter = string.Format("{0} in ('{1}')", entryPkFieldName, string.Join("','", ids.Select(m => Convert.ToString(m).Replace("'", "''"))));
                        var allBillData = GetBillData(ctx, formId, entryPkFieldName, aims, filter);

                        bool hasGroupRelatedFlexGroupField = HasRelatedFlexGroupField(billBiz, lstAllLineVar.ToArray());
                        BOSDynamicRow[] bosBillRows = null;
                        if (hasGroupRelatedFlexGroupField)
                        {
                            // The full bill rows are loaded only when flex group display values
                            // may be needed. FormatVal reads them by row index.
                            bosBillRows = Kingdee.BOS.App.ServiceHelper.GetService<ISendMailService>().GetBOSDynamicRow(ctx, formId, ids);
                        }

                        foreach (string tmpId in ids)
                        {
                            var tmpRowData = allBillData.Where(m => m[entryPkFieldName].ToString() == tmpId).ToList();
                            if (tmpRowData.Count > 0)
                            {
                                var bosOneBillRow = hasGroupRelatedFlexGroupField ? bosBillRows.FirstOrDefault(m => m.ActiveObject[0].Object2String() == tmpId) : null;
                                // The head line uses only the first returned row, so it appears
                                // once per ID. The following line is then rendered once for every
                                // row.
                                var strLine = GetLineContent(tableLayout, designDynamicTextVars, tmpRowData.Take(1), lstAllLineVar, dicLines[currentLineNo], bosOneBillRow);
                                sbContent.Append(strLine);

                                strLine = GetLineContent(tableLayout, designDynamicTextVars, tmpRowData, lstAllLineVar, dicLines[currentLineNo + 1], bosOneBillRow);
                                sbContent.Append(strLine);
                            }

                            // Added even when the ID returned no rows, so each ID still produces a
                            // separating line.
                            sbContent.AppendLine(string.Empty);
                        }

                        // Skips the entry line that has just been consumed as part of the pair.
                        currentLineNo = currentLineNo + 2;

                        continue;
                    }
                }

                var lstLineVar = linevars.Select(m => m.Key).ToArray();
                // 1.1 调用Query获取所有单据数据
                string selectClause = string.Format("{0},{1}", entryPkFieldName, string.Join(",", lstLineVar));
                string filterClause = string.Format("{0} in ('{1}')", entryPkFieldName, string.Join("','", ids.Select(m => Convert.ToString(m).Replace("'", "''"))));
                var lineData = GetBillData(ctx, formId, entryPkFieldName, selectClause, filterClause);

                bool hasRelatedFlexGroupField = HasRelatedFlexGroupField(billBiz, lstLineVar);
                BOSDynamicRow[] bosBillRow = null;
                if (hasRelatedFlexGroupField)
                {
                    bosBillRow = Kingdee.BOS.App.ServiceHelper.GetService<ISendMailService>().GetBOSDynamicRow(ctx, formId, ids);
                }

                foreach (string tmpId in ids)
                {
                    // Rows are matched to the ID by the string form of the key column. An ID that
                    // returns no rows contributes only the blank separator.
                    var tmpRowData = lineData.Where(m => m[entryPkFieldName].ToString() == tmpId).ToList();
                    if (tmpRowData.Count > 0)
                    {
                        var bosOneBillRow = hasRelatedFlexGroupField ? bosBillRow.FirstOrDefault(m => m.ActiveObject[0].Object2String() == tmpId) : null;
                        var strLine = GetLineContent(tableLayout, designDynamicTextVars, tmpRowData, lstLineVar, dicLines[currentLineNo], bosOneBillRow);
                        sbContent.Append(strLine);
                    }

                    sbContent.AppendLine(string.Empty);
                }

                currentLineNo++;
            }

            return sbContent.ToString();
        }

        /// <summary>
        /// 判断实体里面是否有关系辅助属性资料
        /// </summary>
        /// <param name="billBiz"></param>
        /// <param name="keys"></param>
        /// <returns></returns>
        private bool HasRelatedFlexGroupField(BusinessInfo billBiz, string[] keys)
        {
            if (billBiz == null)
            {
                return false;
            }

            return billBiz.GetFieldList().Exists(m => (m is RelatedFlexGroupField));
        }

        /// <summary>
        /// Produces one output line per data row. Each variable in keys is replaced in both its
        /// "{key::name}" and "{key}" spelling. Only catalogue entries are substituted, so precision
        /// companion keys are selected but never replaced.
        /// </summary>
        private string GetLineContent(LayoutInfo billLayout, DynamicTextVar[] designDynamicTextVars, IEnumerable<DynamicObject> data, IEnumerable<string> keys, string line, BOSDynamicRow bosBillRow)
        {
            StringBuilder sbLineContent = new StringBuilder(1024);
            var useFieldVars = designDynamicTextVars.Where(m => keys.Contains(m.Key)).ToList();

            int row = 0;
            foreach (var tmpRowData in data)
            {
                var tmpDataRow = new DynamicDataRow(tmpRowData);
                string tmpLine = line;
                foreach (var var in useFieldVars)
                {
                    // Query result columns use underscores in place of dots, so FMaterialId.FName
                    // is read from column FMaterialId_FName.
                    var beforeFormatVal = tmpRowData[var.Key.Replace(".", "_")];
                    // row counts from 0 within this call, and it indexes entry rows in the full
                    // bill model when flex group values are formatted.
                    var val = FormatVal(billLayout, var, beforeFormatVal, tmpDataRow, bosBillRow, row);

                    tmpLine = tmpLine.Replace(string.Format("{{{0}}}", var.KeyNameText), val)
                          .Replace(string.Format("{{{0}}}", var.Key), val);
                }

                sbLineContent.AppendLine(tmpLine);

                row++;
            }

            return sbLineContent.ToString();
        }

        /// <summary>
        /// Runs a query on the form, selecting the comma-separated items, filtering by the given
        /// clause and ordering by the key column so each ID's rows come back together.
        /// </summary>
        private DynamicObjectCollection GetBillData(Context ctx, string formId, string pk, string select, string filter)
        {
            var queryParam = new Kingdee.BOS.Core.SqlBuilder.QueryBuilderParemeter();
            queryParam.FormId = formId;
            queryParam.SelectItems = SelectorItemInfo.CreateItems(select);
            queryParam.FilterClauseWihtKey = filter;
            queryParam.OrderByClauseWihtKey = pk;
            queryParam.StartRow = 0;
            queryParam.Limit = 0;
            queryParam.TopRowCount = 0;

            return Kingdee.BOS.App.ServiceHelper.GetService<IQueryService>().GetDynamicObjectCollection(ctx, queryParam, null);
        }

        /// <summary>
        /// Rewrites design-time placeholders to runtime form. A piece whose text before '}' equals
        /// a variable's KeyNameText or its plain Text becomes "{" + Key followed by the rest of the
        /// piece. "Total {FAmount::Amount} yuan" becomes "Total {FAmount} yuan". When several
        /// variables share a name, the first one wins. Blank input returns an empty string.
        /// </summary>
        private string DynamicTextDesignToRunTime(DynamicTextVar[] designDynamicTextVars, string dynamicText)
        {
            if (dynamicText.IsNullOrEmptyOrWhiteSpace())
            {
                return string.Empty;
            }

            StringBuilder sbContent = new StringBuilder(1024);
            string[] keyValues = dynamicText.Split(new char[] { '{' });
            int endBracketIdx;
            string endWord;
            DynamicTextVar var;
            foreach (string keyValue in keyValues)
            {
                endBracketIdx = keyValue.IndexOf('}');
                if (endBracketIdx >= 0)
                {
                    string info = keyValue.Substring(0, endBracketIdx);
                    // endWord starts at the '}' itself, so the closing brace is kept.
                    endWord = keyValue.Substring(endBracketIdx);

                    var = designDynamicTextVars.FirstOrDefault(m => (m.KeyNameText == info || m.Text == info));
                    if (var != null)  // 找到对应动态内容，转变为实际格式
                    {
                        sbContent.Append("{");
                        sbContent.Append(var.Key);
                        sbContent.Append(endWord);
                        continue;
                    }
                }

                // 未找到则直接填入分解内容
                sbContent.Append(keyValue);
            }

            return sbContent.ToString();
        }

        /// <summary>
        /// Formats a queried value for display. Date, time, decimal, status, combo, check box and
        /// radio appearances go through the layout's list formatter. Related flex group fields are
        /// read from the full bill model. Everything else is converted to a string, and numeric
        /// variables are trimmed to at most three decimals.
        /// </summary>
        private string FormatVal(LayoutInfo billLayoutInfo, DynamicTextVar item, object beforeFormatVal, IDataRow dr, BOSDynamicRow bosBillRow, int row)
        {
            FieldAppearance fieldAppearance = null;
            if (billLayoutInfo != null)
            {
                // Keys with a display suffix, such as FMaterialId.FName, may yield no field
                // appearance, and their value then takes the plain string path.
                fieldAppearance = billLayoutInfo.GetAppearance(item.Key) as FieldAppearance;
            }

            if (fieldAppearance is DateTimeFieldAppearance
                || fieldAppearance is TimeFieldAppearance
                || fieldAppearance is DecimalFieldAppearance
                || fieldAppearance is BillStatusFieldAppearance
                || fieldAppearance is ComboFieldAppearance
                || fieldAppearance is CheckBoxFieldAppearance
                || fieldAppearance is RadioFieldAppearance
                || fieldAppearance is RadioGroupFieldAppearance)
            {
                try
                {
                    // A formatter exception is swallowed and the value falls through to the plain
                    // conversion below.
                    return fieldAppearance.FormatListCellValue(beforeFormatVal, null, dr);
                }
                catch (Exception)
                {
                }
            }

            if (fieldAppearance is RelatedFlexGroupFieldAppearance)
            {
                // 这里获取到的是辅助属性字段显示值，获取转行列表显示的值
                try
                {
                    // Without the full bill row, the flex group value also falls back to the plain
                    // string.
                    if (bosBillRow != null)
                    {
                        RelatedFlexGroupField relatedFlexGroupField = (fieldAppearance as RelatedFlexGroupFieldAppearance).Field;
                        // The flex group display name needs both the flex value and the base data
                        // value it depends on, and both are read at the same row index of the
                        // model.
                        BaseDataField baseDataField = bosBillRow.Model.BillBusinessInfo.GetField(relatedFlexGroupField.RelatedBaseDataFlexGroupField) as BaseDataField;
                        if (baseDataField != null)
                        {
                            var relatedBaseDataFlexGroupFieldValue = bosBillRow.Model.GetValue(baseDataField.Key, row) as DynamicObject;
                            var flexValue = bosBillRow.Model.GetValue(relatedFlexGroupField.Key, row) as DynamicObject;
                            return relatedFlexGroupField.GetDisplayName(null, flexValue, baseDataField, relatedBaseDataFlexGroupFieldValue, EnumDisplayNameSpecies.List);
                        }
                    }
                }
                catch
                {
                }
            }

            string afterFormatVal = beforeFormatVal.Object2String();
            decimal value;
            if (item.IsNumber)
            {
                value = 0;
                // Decimal values are trimmed to at most three decimals: 12.50000 becomes "12.5"
                // and 3.14159 becomes "3.142". Text that does not parse as a decimal gives an
                // empty string.
                afterFormatVal = decimal.TryParse(afterFormatVal, out value) ? value.ToString("0.###") : string.Empty;
            }

            return afterFormatVal;
        }

        /// <summary>
        /// Exposes a queried DynamicObject as an IDataRow, so appearance formatters can look up
        /// other columns of the same row, such as precision columns.
        /// </summary>
        private class DynamicDataRow : IDataRow
        {
            private DynamicObject dataEntity;
            public DynamicDataRow(DynamicObject obj)
            {
                this.dataEntity = obj;
            }

            public bool ColumnContains(string fieldName)
            {
                // True only for properties present in the query result, so a formatter can test
                // for a column before reading it.
                return this.dataEntity.DynamicObjectType.Properties.ContainsKey(fieldName);
            }

            public object this[string fieldName]
            {
                get { return this.dataEntity[fieldName]; }
            }
        }

        /// <summary>
        /// A catalogue variable tied to one line of a parsed segment. CheckContentVars and
        /// SetLineVars group variables by this line index.
        /// </summary>
        private class DynamicTextLineVar : DynamicTextVar
        {
            /// <summary>
            /// 行号（从第0行开始）
            /// </summary>
            public int LineNo { get; set; }
        }
    }
}

// 平台替身（stand-in for the ERP platform）：单据转换服务（规则取自宿主表，下推按字段映射生成目标单）与源单→目标单关联的登记。
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Convert;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Util;
using Microsoft.Data.Sqlite;

namespace Kingdee.BOS.App.Core
{
    /// <summary>
    /// 单据转换服务：规则在 T_META_CONVERTRULE（字段映射 T_META_CONVERTRULEFIELDMAP，单据类型映射 T_META_CONVERTRULEBILLTYPEMAP）。
    /// 下推时每张源单生成一张目标单；规则指定源单分录时，每个选中的源分录行生成一行目标分录。
    /// 源单→目标单的关联在目标单保存时写入 T_BF_CONVERTLINK。
    /// </summary>
    public class ConvertService : IConvertService
    {
        public List<ConvertRuleElement> GetConvertRules(Context ctx, string sourceFormId, string targetFormId)
        {
            List<ConvertRuleElement> rules = new List<ConvertRuleElement>();
            DynamicObjectCollection rows = DBUtils.ExecuteDynamicObject(ctx,
                "SELECT FID, FNUMBER, FNAME, FSOURCEFORMID, FTARGETFORMID, FISDEFAULT, FSOURCEENTRYKEY, FTARGETENTRYKEY FROM T_META_CONVERTRULE "
                + "WHERE FSOURCEFORMID = @SRC AND FTARGETFORMID = @TGT ORDER BY FISDEFAULT DESC, FNUMBER",
                new SqlParam("@SRC", KDDbType.String, sourceFormId ?? string.Empty),
                new SqlParam("@TGT", KDDbType.String, targetFormId ?? string.Empty));
            foreach (DynamicObject row in rows)
            {
                ConvertRuleElement rule = new ConvertRuleElement
                {
                    Id = ObjectUtils.Object2String(row["FID"]),
                    Key = ObjectUtils.Object2String(row["FNUMBER"]),
                    Name = ObjectUtils.Object2String(row["FNAME"]),
                    SourceFormId = ObjectUtils.Object2String(row["FSOURCEFORMID"]),
                    TargetFormId = ObjectUtils.Object2String(row["FTARGETFORMID"]),
                    IsDefault = ObjectUtils.Object2Bool(row["FISDEFAULT"])
                };
                rule.Policies.Add(new DefaultConvertPolicyElement
                {
                    SourceEntryKey = ObjectUtils.Object2String(row["FSOURCEENTRYKEY"]),
                    TargetEntryKey = ObjectUtils.Object2String(row["FTARGETENTRYKEY"])
                });
                FieldMapPolicyElement fieldMap = new FieldMapPolicyElement();
                foreach (DynamicObject map in DBUtils.ExecuteDynamicObject(ctx,
                    "SELECT FTARGETFIELDKEY, FSOURCEFIELDKEY, FCONSTVALUE FROM T_META_CONVERTRULEFIELDMAP WHERE FRULEID = @ID ORDER BY FSEQ, FENTRYID",
                    new SqlParam("@ID", KDDbType.String, rule.Id)))
                {
                    fieldMap.FieldMaps.Add(new FieldMapElement
                    {
                        TargetFieldKey = ObjectUtils.Object2String(map["FTARGETFIELDKEY"]),
                        SourceFieldKey = ObjectUtils.Object2String(map["FSOURCEFIELDKEY"]),
                        ConstValue = ObjectUtils.Object2String(map["FCONSTVALUE"])
                    });
                }
                rule.Policies.Add(fieldMap);
                BillTypeMapPolicyElement billTypeMap = new BillTypeMapPolicyElement();
                foreach (DynamicObject map in DBUtils.ExecuteDynamicObject(ctx,
                    "SELECT FSOURCEBILLTYPEID, FTARGETBILLTYPEID FROM T_META_CONVERTRULEBILLTYPEMAP WHERE FRULEID = @ID ORDER BY FENTRYID",
                    new SqlParam("@ID", KDDbType.String, rule.Id)))
                {
                    billTypeMap.BillTypeMaps.Add(new BillTypeMapElement
                    {
                        SourceBillTypeId = ObjectUtils.Object2String(map["FSOURCEBILLTYPEID"]),
                        TargetBillTypeId = ObjectUtils.Object2String(map["FTARGETBILLTYPEID"])
                    });
                }
                if (billTypeMap.BillTypeMaps.Count > 0)
                {
                    rule.Policies.Add(billTypeMap);
                }
                rules.Add(rule);
            }
            return rules;
        }

        public bool IsOrgMapValueEmpty(Context ctx, ConvertRuleElement rule, ListSelectedRowCollection rows)
        {
            if (rule == null)
            {
                return true;
            }
            BusinessInfo target = LoadBusinessInfo(rule.TargetFormId);
            OrgField orgField = target.MainOrgField;
            if (orgField == null)
            {
                return true;
            }
            return !GetFieldMaps(rule).Any(m => StringUtils.EqualsIgnoreCase(m.TargetFieldKey, orgField.Key)
                && (!string.IsNullOrWhiteSpace(m.SourceFieldKey) || !string.IsNullOrWhiteSpace(m.ConstValue)));
        }

        public ConvertOperationResult Push(Context ctx, PushArgs args, OperateOption option)
        {
            ConvertOperationResult result = new ConvertOperationResult();
            ConvertRuleElement rule = args == null ? null : args.ConvertRule;
            if (rule == null)
            {
                AddError(result, string.Empty, "未指定转换规则，不能下推。");
                return result;
            }
            BusinessInfo source = LoadBusinessInfo(rule.SourceFormId);
            BusinessInfo target = LoadBusinessInfo(rule.TargetFormId);
            DefaultConvertPolicyElement policy = rule.Policies.OfType<DefaultConvertPolicyElement>().FirstOrDefault() ?? new DefaultConvertPolicyElement();
            Entity sourceEntry = string.IsNullOrWhiteSpace(policy.SourceEntryKey) ? null : source.GetEntity(policy.SourceEntryKey);
            if (!string.IsNullOrWhiteSpace(policy.SourceEntryKey) && sourceEntry == null)
            {
                AddError(result, string.Empty, string.Format("转换规则“{0}”的源单分录“{1}”不存在。", rule.Key, policy.SourceEntryKey));
                return result;
            }
            Entity targetEntry = null;
            if (sourceEntry != null)
            {
                targetEntry = string.IsNullOrWhiteSpace(policy.TargetEntryKey)
                    ? target.Entrys.FirstOrDefault(e => e.EntityType == EntityType.BillEntry)
                    : target.GetEntity(policy.TargetEntryKey);
            }
            List<FieldMapElement> maps = GetFieldMaps(rule);

            // 每张源单一张目标单，分录行按选中行的顺序
            List<IGrouping<string, ListSelectedRow>> bills = args.SelectedRows.Where(r => r != null && !string.IsNullOrWhiteSpace(r.PrimaryKeyValue))
                .GroupBy(r => r.PrimaryKeyValue).ToList();
            DynamicObject[] sourceBills = new ViewService().Load(ctx, bills.Select(g => (object)g.Key).ToArray(), source.GetDynamicObjectType());
            List<ExtendedDataEntity> targets = new List<ExtendedDataEntity>();
            foreach (IGrouping<string, ListSelectedRow> bill in bills)
            {
                DynamicObject sourceBill = sourceBills.FirstOrDefault(b => string.Equals(ObjectUtils.Object2String(b["Id"]), bill.Key, StringComparison.OrdinalIgnoreCase));
                if (sourceBill == null)
                {
                    AddError(result, bill.Key, string.Format("源单（内码{0}）不存在，不能下推。", bill.Key));
                    continue;
                }
                List<DynamicObject> sourceRows = sourceEntry == null ? new List<DynamicObject>() : SelectSourceRows(sourceBill, sourceEntry, bill);
                if (sourceEntry != null && sourceRows.Count == 0)
                {
                    AddError(result, bill.Key, string.Format("源单（内码{0}）没有可下推的分录行。", bill.Key));
                    continue;
                }
                DynamicObject targetBill = BuildTarget(ctx, args, source, target, sourceEntry, targetEntry, maps, sourceBill, sourceRows, out PendingLinks links);
                links.RuleId = rule.Id;
                ConvertLinkStore.AddPending(targetBill, links);
                targets.Add(new ExtendedDataEntity(targetBill, targets.Count, 0));
            }
            result.TargetDataEntities = targets;
            result.IsSuccess = targets.Count > 0;
            return result;
        }

        private static List<DynamicObject> SelectSourceRows(DynamicObject sourceBill, Entity sourceEntry, IEnumerable<ListSelectedRow> selected)
        {
            List<DynamicObject> all = GetEntityRows(sourceBill, sourceEntry);
            List<string> entryIds = selected.Where(r => !string.IsNullOrWhiteSpace(r.EntryPrimaryKeyValue)).Select(r => r.EntryPrimaryKeyValue).ToList();
            if (entryIds.Count == 0)
            {
                return all;
            }
            return entryIds.Select(id => all.FirstOrDefault(row => string.Equals(ObjectUtils.Object2String(row["Id"]), id, StringComparison.OrdinalIgnoreCase)))
                .Where(row => row != null).Distinct().ToList();
        }

        /// <summary>
        /// 实体在单据中的全部行（表头为单据自身，分录、子分录逐级展开）
        /// </summary>
        internal static List<DynamicObject> GetEntityRows(DynamicObject bill, Entity entity)
        {
            if (entity.EntityType == EntityType.Bill)
            {
                return new List<DynamicObject> { bill };
            }
            List<DynamicObject> parents = entity.ParentEntity == null ? new List<DynamicObject> { bill } : GetEntityRows(bill, entity.ParentEntity);
            List<DynamicObject> rows = new List<DynamicObject>();
            foreach (DynamicObject parent in parents)
            {
                if (parent.DynamicObjectType.Properties.TryGetValue(entity.PropertyName, out DynamicProperty p) && p.GetValue(parent) is DynamicObjectCollection coll)
                {
                    rows.AddRange(coll);
                }
            }
            return rows;
        }

        private DynamicObject BuildTarget(Context ctx, PushArgs args, BusinessInfo source, BusinessInfo target, Entity sourceEntry, Entity targetEntry,
            List<FieldMapElement> maps, DynamicObject sourceBill, List<DynamicObject> sourceRows, out PendingLinks links)
        {
            Entity targetHead = target.Entrys[0];
            DynamicObject targetBill = new DynamicObject(target.GetDynamicObjectType());
            links = new PendingLinks { SourceFormId = source.GetForm().Id, TargetFormId = target.GetForm().Id, TargetHeadTable = targetHead.TableName };
            string sourceBillId = ObjectUtils.Object2String(sourceBill["Id"]);

            // 表头：源分录字段取第一个选中行
            DynamicObject firstRow = sourceRows.FirstOrDefault();
            foreach (FieldMapElement map in maps)
            {
                Field targetField = target.GetField(map.TargetFieldKey);
                if (targetField != null && targetField.Entity == targetHead)
                {
                    SetTargetValue(ctx, targetField, targetBill, GetMapValue(source, sourceEntry, map, sourceBill, firstRow));
                }
            }

            if (sourceEntry == null)
            {
                links.Items.Add(new PendingLinkItem { SourceTable = source.Entrys[0].TableName, SourceBillId = sourceBillId, SourceEntryId = "0" });
            }
            else if (targetEntry == null)
            {
                foreach (DynamicObject row in sourceRows)
                {
                    links.Items.Add(new PendingLinkItem
                    {
                        SourceTable = sourceEntry.TableName,
                        SourceBillId = sourceBillId,
                        SourceEntryId = ObjectUtils.Object2String(row["Id"])
                    });
                }
            }
            else
            {
                // 分录：每个源分录行一行目标分录
                if (targetEntry.EntityType != EntityType.BillEntry)
                {
                    throw new KDException("BOS", string.Format("目标单分录“{0}”不是单据的直接分录，不能下推生成。", targetEntry.Key));
                }
                DynamicObjectCollection targetRows = (DynamicObjectCollection)targetBill[targetEntry.PropertyName];
                foreach (DynamicObject row in sourceRows)
                {
                    DynamicObject targetRow = new DynamicObject(targetEntry.DynamicObjectType);
                    if (targetRow.DynamicObjectType.Properties.ContainsKey("Seq"))
                    {
                        targetRow["Seq"] = targetRows.Count + 1;
                    }
                    foreach (FieldMapElement map in maps)
                    {
                        Field targetField = target.GetField(map.TargetFieldKey);
                        if (targetField != null && targetField.Entity == targetEntry)
                        {
                            SetTargetValue(ctx, targetField, targetRow, GetMapValue(source, sourceEntry, map, sourceBill, row));
                        }
                    }
                    targetRows.Add(targetRow);
                    links.Items.Add(new PendingLinkItem
                    {
                        SourceTable = sourceEntry.TableName,
                        SourceBillId = sourceBillId,
                        SourceEntryId = ObjectUtils.Object2String(row["Id"]),
                        TargetTable = targetEntry.TableName,
                        TargetRow = targetRow
                    });
                }
            }

            // 目标单据类型与主业务组织
            BillTypeField billTypeField = target.GetBillTypeField();
            if (billTypeField != null && !string.IsNullOrWhiteSpace(args.TargetBillTypeId))
            {
                SetTargetValue(ctx, billTypeField, targetBill, args.TargetBillTypeId);
            }
            OrgField orgField = target.MainOrgField;
            if (orgField != null && args.TargetOrgId != 0)
            {
                SetTargetValue(ctx, orgField, targetBill, args.TargetOrgId);
            }
            return targetBill;
        }

        /// <summary>
        /// 映射的值：源字段的值（基础资料取内码），源字段为空时取常量
        /// </summary>
        private static object GetMapValue(BusinessInfo source, Entity sourceEntry, FieldMapElement map, DynamicObject sourceBill, DynamicObject sourceRow)
        {
            if (string.IsNullOrWhiteSpace(map.SourceFieldKey))
            {
                return map.ConstValue;
            }
            Field field = source.GetField(map.SourceFieldKey);
            if (field == null)
            {
                throw new KDException("BOS", string.Format("转换规则的源单字段“{0}”不存在。", map.SourceFieldKey));
            }
            DynamicObject holder;
            if (field.Entity.EntityType == EntityType.Bill)
            {
                holder = sourceBill;
            }
            else if (sourceRow != null && field.Entity == sourceEntry)
            {
                holder = sourceRow;
            }
            else
            {
                holder = GetEntityRows(sourceBill, field.Entity).FirstOrDefault();
            }
            if (holder == null)
            {
                return null;
            }
            BaseDataField baseData = field as BaseDataField;
            return baseData != null ? baseData.RefIdDynamicProperty.GetValue(holder) : field.DynamicProperty.GetValue(holder);
        }

        /// <summary>
        /// 写目标字段：基础资料写内码并带出引用的实体
        /// </summary>
        private static void SetTargetValue(Context ctx, Field field, DynamicObject obj, object value)
        {
            BaseDataField baseData = field as BaseDataField;
            if (baseData == null)
            {
                field.DynamicProperty.SetValue(obj, value);
                return;
            }
            baseData.RefIdDynamicProperty.SetValue(obj, value);
            object id = baseData.RefIdDynamicProperty.GetValue(obj);
            DynamicComplexProperty refProperty = baseData.DynamicProperty as DynamicComplexProperty;
            DynamicObject refObj = null;
            if (refProperty != null && refProperty.ComplexPropertyType != null && !ObjectUtils.IsNullOrZero(id))
            {
                refObj = new ViewService().LoadSingle(ctx, id, refProperty.ComplexPropertyType);
            }
            if (refObj != null)
            {
                refProperty.SetValue(obj, refObj);
            }
        }

        private static List<FieldMapElement> GetFieldMaps(ConvertRuleElement rule)
        {
            return rule.Policies.OfType<FieldMapPolicyElement>().SelectMany(p => p.FieldMaps).ToList();
        }

        private static BusinessInfo LoadBusinessInfo(string formId)
        {
            FormMetadata metadata = MetaDataService.GetMetadata(formId);
            if (metadata == null)
            {
                throw new KDException("BOS", string.Format("表单“{0}”不存在。", formId));
            }
            return metadata.BusinessInfo;
        }

        private static void AddError(ConvertOperationResult result, string pk, string message)
        {
            result.IsSuccess = false;
            result.ValidationErrors.Add(new ValidationErrorInfo(string.Empty, pk, 0, 0, pk, message, "下推", ErrorLevel.Error));
        }
    }

    /// <summary>
    /// 一张目标单待写入的关联
    /// </summary>
    internal class PendingLinks
    {
        public string RuleId { get; set; }

        public string SourceFormId { get; set; }

        public string TargetFormId { get; set; }

        public string TargetHeadTable { get; set; }

        public List<PendingLinkItem> Items { get; } = new List<PendingLinkItem>();
    }

    /// <summary>
    /// 一条关联：源单行 → 目标分录行（TargetRow 为空时关联到目标单表头）
    /// </summary>
    internal class PendingLinkItem
    {
        public string SourceTable { get; set; }

        public string SourceBillId { get; set; }

        public string SourceEntryId { get; set; }

        public string TargetTable { get; set; }

        public DynamicObject TargetRow { get; set; }
    }

    /// <summary>
    /// 源单→目标单关联（T_BF_CONVERTLINK）：下推时登记在目标单上，目标单第一次保存（含暂存）时用保存得到的内码写入。
    /// </summary>
    public static class ConvertLinkStore
    {
        private static readonly ConditionalWeakTable<DynamicObject, PendingLinks> Pending = new ConditionalWeakTable<DynamicObject, PendingLinks>();

        internal static void AddPending(DynamicObject targetBill, PendingLinks links)
        {
            Pending.AddOrUpdate(targetBill, links);
        }

        /// <summary>
        /// 保存操作写入后调用：写入其中下推生成的目标单的关联
        /// </summary>
        public static void OnSaved(Context ctx, IEnumerable<DynamicObject> dataEntities)
        {
            List<Tuple<DynamicObject, PendingLinks>> saved = new List<Tuple<DynamicObject, PendingLinks>>();
            foreach (DynamicObject obj in dataEntities ?? new DynamicObject[0])
            {
                if (obj != null && Pending.TryGetValue(obj, out PendingLinks links))
                {
                    Pending.Remove(obj);
                    saved.Add(Tuple.Create(obj, links));
                }
            }
            if (saved.Count == 0)
            {
                return;
            }
            using (SqliteConnection conn = DBUtils.OpenConnection(ctx))
            using (SqliteTransaction tran = conn.BeginTransaction())
            {
                foreach (Tuple<DynamicObject, PendingLinks> item in saved)
                {
                    string targetBillId = ObjectUtils.Object2String(item.Item1["Id"]);
                    foreach (PendingLinkItem link in item.Item2.Items)
                    {
                        List<SqlParam> paras = new List<SqlParam>
                        {
                            new SqlParam("@RULEID", KDDbType.String, item.Item2.RuleId),
                            new SqlParam("@SFORMID", KDDbType.String, item.Item2.SourceFormId),
                            new SqlParam("@STABLE", KDDbType.String, link.SourceTable),
                            new SqlParam("@SBILLID", KDDbType.String, link.SourceBillId),
                            new SqlParam("@SENTRYID", KDDbType.String, link.SourceEntryId),
                            new SqlParam("@TFORMID", KDDbType.String, item.Item2.TargetFormId),
                            new SqlParam("@TTABLE", KDDbType.String, link.TargetRow == null ? item.Item2.TargetHeadTable : link.TargetTable),
                            new SqlParam("@TBILLID", KDDbType.String, targetBillId),
                            new SqlParam("@TENTRYID", KDDbType.String, link.TargetRow == null ? "0" : ObjectUtils.Object2String(link.TargetRow["Id"])),
                            new SqlParam("@NOW", KDDbType.DateTime, DateTime.Now)
                        };
                        using (SqliteCommand cmd = DBUtils.CreateCommand(conn,
                            "INSERT INTO T_BF_CONVERTLINK (FRULEID, FSFORMID, FSTABLENAME, FSBILLID, FSENTRYID, FTFORMID, FTTABLENAME, FTBILLID, FTENTRYID, FCREATEDATE) "
                            + "VALUES (@RULEID, @SFORMID, @STABLE, @SBILLID, @SENTRYID, @TFORMID, @TTABLE, @TBILLID, @TENTRYID, @NOW)", paras))
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                tran.Commit();
            }
        }
    }
}

// 平台替身（stand-in for the ERP platform）：元数据服务（从配置目录读取表单 JSON）与数据中心初始化。
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.Contracts
{
    public interface IMetaDataService
    {
        AbstractMetadata Load(Context ctx, string formId, bool loadReferenceMetadata = true);
    }
}

namespace Kingdee.BOS.App.Core
{
    /// <summary>
    /// 元数据服务：表单标识 → 配置目录中的“表单标识.json”
    /// </summary>
    public class MetaDataService : IMetaDataService
    {
        private static readonly ConcurrentDictionary<string, FormMetadata> Cache = new ConcurrentDictionary<string, FormMetadata>(StringComparer.OrdinalIgnoreCase);

        public AbstractMetadata Load(Context ctx, string formId, bool loadReferenceMetadata = true)
        {
            // The ctx and loadReferenceMetadata arguments are ignored here, and the form comes
            // from a JSON file in the configured folders. The platform's Load instead reads the
            // form's metadata from the database of the data center that ctx points to.
            return GetMetadata(formId);
        }

        public static FormMetadata GetMetadata(string formId)
        {
            if (string.IsNullOrWhiteSpace(formId))
            {
                return null;
            }
            if (Cache.TryGetValue(formId, out FormMetadata metadata))
            {
                return metadata;
            }
            string file = KDConfiguration.MetadataFolders.Select(d => Path.Combine(d, formId + ".json")).FirstOrDefault(File.Exists);
            if (file == null)
            {
                return null;
            }
            lock (Cache)
            {
                return Cache.GetOrAdd(formId, id => Parse(JObject.Parse(File.ReadAllText(file))));
            }
        }

        /// <summary>
        /// 配置目录中的全部表单标识
        /// </summary>
        public static List<string> GetAllFormIds()
        {
            return KDConfiguration.MetadataFolders.Where(Directory.Exists)
                .SelectMany(d => Directory.GetFiles(d, "*.json"))
                .Select(Path.GetFileNameWithoutExtension).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static string Str(JToken token, string name, string defaultValue = null)
        {
            JToken value = token[name];
            return value == null || value.Type == JTokenType.Null ? defaultValue : value.ToString();
        }

        private static FormMetadata Parse(JObject json)
        {
            string formId = Str(json, "Id");
            BusinessInfo info = new BusinessInfo
            {
                Form = new Form { Id = formId, Name = new LocaleValue(Str(json, "Name", formId)) },
                BillNoFieldKey = Str(json, "BillNo"),
                BillStatusFieldKey = Str(json, "BillStatus"),
                MainOrgFieldKey = Str(json, "MainOrg")
            };
            FormMetadata metadata = new FormMetadata { Id = formId, BusinessInfo = info };
            LayoutInfo layout = new LayoutInfo();
            metadata.LayoutInfos.Add(layout);
            List<Tuple<DecimalField, string>> controls = new List<Tuple<DecimalField, string>>();
            int index = 0;
            foreach (JToken e in json["Entities"] ?? new JArray())
            {
                string entityType = Str(e, "Type", index == 0 ? "Head" : "Entry");
                Entity entity = entityType == "SubEntry" ? new SubEntryEntity { ParentEntityKey = Str(e, "Parent") }
                    : entityType == "Entry" ? new EntryEntity() : (Entity)new HeadEntity();
                entity.Key = Str(e, "Key");
                entity.Id = entity.Key;
                entity.Name = new LocaleValue(Str(e, "Name", entity.Key));
                entity.TableName = Str(e, "Table");
                entity.EntryPkFieldName = Str(e, "Pk", index == 0 ? "FID" : "FENTRYID");
                entity.PkFieldType = Str(e, "PkType") == "string" ? typeof(string) : typeof(long);
                entity.PropertyName = Str(e, "Property", entity.Key);
                entity.ParentKeyFieldName = index == 0 ? null : Str(e, "ParentKey", info.Entrys[0].EntryPkFieldName);
                entity.SeqFieldName = Str(e, "Seq", index == 0 ? null : "FSEQ");
                foreach (JToken f in e["Fields"] ?? new JArray())
                {
                    Field field = CreateField(Str(f, "Type", "Text"));
                    field.Key = Str(f, "Key");
                    field.Name = new LocaleValue(Str(f, "Name", field.Key));
                    field.PropertyName = Str(f, "Property", field.Key);
                    field.FieldName = Str(f, "Column", field.Key.ToUpperInvariant());
                    field.Entity = entity;
                    field.FieldType = (int?)f["FieldType"] ?? 0;
                    field.DefaultValue = f["Default"] == null ? null : ((JValue)f["Default"]).Value;
                    field.MustInput = (bool?)f["MustInput"] ?? false;
                    if (field is BaseDataField bd)
                    {
                        bd.LookUpObjectFormId = Str(f, "LookUp");
                        bd.SrcDisplayFieldName = Str(f, "Display", "FName");
                        bd.RefIdType = Str(f, "RefIdType") == "string" ? typeof(string) : typeof(long);
                    }
                    if (field is OrgField org)
                    {
                        org.OrgFuncs = Str(f, "OrgFuncs");
                    }
                    if (field is ComboField combo && f["Items"] is JObject items)
                    {
                        foreach (JProperty p in items.Properties())
                        {
                            combo.Items[p.Name] = p.Value.ToString();
                        }
                    }
                    if (field is BillTypeField billType)
                    {
                        DynamicObjectType bt = new DynamicObjectType("BillType");
                        bt.RegisterSimpleProperty("Id", typeof(string));
                        bt.RegisterSimpleProperty("Number", typeof(string));
                        bt.RegisterSimpleProperty("Name", typeof(string));
                        bt.RegisterSimpleProperty("IsDefault", typeof(bool));
                        foreach (JToken t in f["BillTypes"] ?? new JArray())
                        {
                            DynamicObject obj = new DynamicObject(bt);
                            obj["Id"] = Str(t, "Id");
                            obj["Number"] = Str(t, "Number");
                            obj["Name"] = Str(t, "Name");
                            obj["IsDefault"] = (bool?)t["IsDefault"] ?? false;
                            billType.BillTypeInfo.Add(obj);
                        }
                    }
                    if (field is DecimalField dec && Str(f, "ControlField") != null)
                    {
                        controls.Add(Tuple.Create(dec, Str(f, "ControlField")));
                    }
                    entity.Fields.Add(field);
                    layout.Appearances.Add(CreateAppearance(field));
                }
                info.Entrys.Add(entity);
                index++;
            }
            foreach (Tuple<DecimalField, string> control in controls)
            {
                control.Item1.ControlField = info.GetField(control.Item2);
            }
            foreach (JToken o in json["Operations"] ?? new JArray())
            {
                FormOperation op = new FormOperation
                {
                    Operation = Str(o, "Operation"),
                    OperationId = (long?)o["Id"] ?? 0,
                    OperationType = Str(o, "Type", Str(o, "Operation"))
                };
                op.OperationName = new LocaleValue(Str(o, "Name", op.Operation));
                foreach (JToken p in o["PlugIns"] ?? new JArray())
                {
                    op.PlugIns.Add(p.ToString());
                }
                if (o["SetValues"] is JObject values)
                {
                    foreach (JProperty p in values.Properties())
                    {
                        op.SetValues[p.Name] = ((JValue)p.Value).Value;
                    }
                }
                info.Form.FormOperations.Add(op);
            }
            return metadata;
        }

        private static Field CreateField(string type)
        {
            switch (type)
            {
                case "MultiLangText": return new MultiLangTextField();
                case "Integer": return new IntegerField();
                case "Decimal": return new DecimalField();
                case "Amount": return new AmountField();
                case "Price": return new PriceField();
                case "Qty": return new QtyField();
                case "DateTime": return new DateTimeField();
                case "CheckBox": return new CheckBoxField();
                case "Combo": return new ComboField();
                case "BillStatus": return new BillStatusField();
                case "BaseData": return new BaseDataField();
                case "User": return new UserField();
                case "Org": return new OrgField();
                case "Assistant": return new AssistantField();
                case "BillType": return new BillTypeField();
                case "MulBaseData": return new MulBaseDataField();
                case "RelatedFlexGroup": return new RelatedFlexGroupField();
                case "Text": return new TextField();
            }
            throw new KDException("BOS", "不支持的字段类型：" + type);
        }

        private static FieldAppearance CreateAppearance(Field field)
        {
            FieldAppearance app;
            if (field is DateTimeField)
            {
                app = new DateTimeFieldAppearance();
            }
            else if (field is DecimalField)
            {
                app = new DecimalFieldAppearance();
            }
            else if (field is BillStatusField)
            {
                app = new BillStatusFieldAppearance();
            }
            else if (field is ComboField)
            {
                app = new ComboFieldAppearance();
            }
            else if (field is CheckBoxField)
            {
                app = new CheckBoxFieldAppearance();
            }
            else if (field is RelatedFlexGroupField)
            {
                app = new RelatedFlexGroupFieldAppearance();
            }
            else
            {
                app = new FieldAppearance();
            }
            app.Key = field.Key;
            app.Caption = field.Name;
            app.Field = field;
            return app;
        }
    }

    /// <summary>
    /// 数据中心初始化：宿主的表、插件的安装脚本、元数据中表单的表。
    /// </summary>
    public static class HostDatabase
    {
        public static void Initialize(Context ctx)
        {
            string dir = Path.Combine(AppContext.BaseDirectory, "HostSql");
            List<string> scripts = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.sql").OrderBy(f => f, StringComparer.Ordinal).ToList() : new List<string>();
            scripts.AddRange(KDConfiguration.InstallScripts);
            foreach (string script in scripts)
            {
                DBUtils.ExecuteBatch(ctx, File.ReadAllText(script));
            }
            EnsureTables(ctx);
        }

        /// <summary>
        /// 为元数据中的表单建表（已存在的表不动）
        /// </summary>
        public static void EnsureTables(Context ctx)
        {
            foreach (string formId in MetaDataService.GetAllFormIds())
            {
                FormMetadata metadata = MetaDataService.GetMetadata(formId);
                if (metadata == null || metadata.BusinessInfo.Entrys.Count == 0)
                {
                    continue;
                }
                foreach (Entity entity in metadata.BusinessInfo.Entrys.Where(e => !string.IsNullOrEmpty(e.TableName)))
                {
                    List<string> columns = new List<string>
                    {
                        entity.EntryPkFieldName + (entity.PkFieldType == typeof(string) ? " VARCHAR(36)" : " INTEGER") + " PRIMARY KEY"
                    };
                    if (!string.IsNullOrEmpty(entity.ParentKeyFieldName))
                    {
                        columns.Add(entity.ParentKeyFieldName + " " + (metadata.BusinessInfo.Entrys[0].PkFieldType == typeof(string) ? "VARCHAR(36)" : "INTEGER"));
                    }
                    if (!string.IsNullOrEmpty(entity.SeqFieldName))
                    {
                        columns.Add(entity.SeqFieldName + " INTEGER");
                    }
                    foreach (Field field in entity.Fields)
                    {
                        if (columns.Any(c => c.StartsWith(field.FieldName + " ", StringComparison.OrdinalIgnoreCase)))
                        {
                            continue;
                        }
                        columns.Add(field.FieldName + " " + ColumnType(field));
                    }
                    DBUtils.Execute(ctx, string.Format("CREATE TABLE IF NOT EXISTS {0} ({1})", entity.TableName, string.Join(", ", columns)));
                }
            }
        }

        private static string ColumnType(Field field)
        {
            if (field is BaseDataField bd)
            {
                return bd.RefIdType == typeof(string) ? "VARCHAR(36)" : "INTEGER";
            }
            if (field is IntegerField)
            {
                return "INTEGER";
            }
            if (field is DecimalField)
            {
                return "DECIMAL(23,10)";
            }
            if (field is DateTimeField)
            {
                return "DATETIME";
            }
            return "NVARCHAR(2000)";
        }
    }
}

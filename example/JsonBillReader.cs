// 示例宿主：把 JSON 描述的单据读成表单的动态实体（键为字段标识或属性名）。
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.IBPM.Example
{
    /// <summary>
    /// Turns JSON text into data entities for a form by matching each JSON property name, ignoring
    /// case, against the field keys, entity keys or property names in the given BusinessInfo.
    /// </summary>
    public static class JsonBillReader
    {
        /// <summary>
        /// 读单据：一个对象或对象数组。带 Id 的对象先加载已保存的单据再改写给出的值。
        /// </summary>
        public static DynamicObject[] Read(Context ctx, BusinessInfo info, string json)
        {
            JToken token = JToken.Parse(json);
            // A top-level array is read as several bills and any other token is cast to one
            // object, so an array element that is not an object makes the cast throw.
            IEnumerable<JObject> items = token is JArray array ? array.Cast<JObject>() : new[] { (JObject)token };
            List<DynamicObject> result = new List<DynamicObject>();
            foreach (JObject item in items)
            {
                DynamicObject obj = null;
                // The "Id" property is tried before the head entity's primary key field name. For
                // example, {"Id": 1001, "FName": "x"} loads bill 1001 and then overwrites only
                // FName.
                JToken id = item["Id"] ?? item[info.Entrys[0].EntryPkFieldName];
                if (id != null)
                {
                    obj = OrmStore.Load(ctx, new object[] { id.ToString() }, info.GetDynamicObjectType()).FirstOrDefault();
                }
                // If there is no id, or no saved bill has that id, a fresh entity of the form's
                // type is filled instead.
                obj = obj ?? new DynamicObject(info.GetDynamicObjectType());
                Fill(info, info.Entrys[0], obj, item);
                result.Add(obj);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Each property is tried in a fixed order: a field on this entity, then a child entry
        /// given as an array, then a plain scalar property of the dynamic type. Anything that
        /// matches none of these is skipped without error.
        /// </summary>
        private static void Fill(BusinessInfo info, Entity entity, DynamicObject obj, JObject item)
        {
            foreach (JProperty p in item.Properties())
            {
                Field field = entity.Fields.FirstOrDefault(f => Same(f.Key, p.Name) || Same(f.PropertyName, p.Name));
                // Only direct children of the current entity are matched here, so deeper entries
                // are reached through the recursive call below.
                Entity entry = info.Entrys.FirstOrDefault(e => e.ParentEntity == entity && (Same(e.Key, p.Name) || Same(e.PropertyName, p.Name)));
                if (field is BaseDataField bd)
                {
                    // A base data field stores the raw JSON scalar as its reference id, so an
                    // object or array value here makes the JValue cast throw.
                    bd.RefIdDynamicProperty.SetValue(obj, ((JValue)p.Value).Value);
                }
                else if (field != null)
                {
                    // 对象或数组的值存为它的 JSON 文本（如消息定义、服务参数）
                    field.DynamicProperty.SetValue(obj, p.Value is JValue v ? v.Value : p.Value.ToString(Newtonsoft.Json.Formatting.None));
                }
                else if (entry != null && p.Value is JArray rows)
                {
                    DynamicObjectCollection coll = (DynamicObjectCollection)obj[entry.PropertyName];
                    // Saved rows are cleared first, so the JSON array replaces every existing row,
                    // and an empty array removes them all.
                    coll.Clear();
                    foreach (JObject row in rows.Cast<JObject>())
                    {
                        DynamicObject rowObj = new DynamicObject(entry.DynamicObjectType);
                        // The recursion uses the entry as the entity, so row properties are
                        // matched against that entry's fields and its own child entries.
                        Fill(info, entry, rowObj, row);
                        coll.Add(rowObj);
                    }
                }
                else if (obj.DynamicObjectType.Properties.ContainsKey(p.Name) && p.Value is JValue value)
                {
                    obj[p.Name] = value.Value;
                }
            }
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}

// 平台替身（stand-in for the ERP platform）：IronPython 表达式引擎（名称解析、函数调用与取值转换）。
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Numerics;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using IronPython.Hosting;
using Kingdee.BOS.Condition;
using Kingdee.BOS.Core.DependencyRules;
using Kingdee.BOS.Core.Metadata.Expression.FuncDefine;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Microsoft.Scripting;
using Microsoft.Scripting.Hosting;

namespace Kingdee.BOS.Scripting
{
    /// <summary>
    /// 表达式引擎：文本整理（大写 AND/OR/NOT 转为 Python 关键字）后按文本缓存编译结果，在上下文的名称空间中计算。
    /// </summary>
    public static class PythonExpressionEngine
    {
        private static readonly Lazy<ScriptEngine> Engine = new Lazy<ScriptEngine>(() => Python.CreateEngine());

        private static readonly ConcurrentDictionary<string, CompiledCode> CodeCache = new ConcurrentDictionary<string, CompiledCode>(StringComparer.Ordinal);

        /// <summary>
        /// 计算表达式
        /// </summary>
        public static object Evaluate(string expressionText, ExpressionContext context)
        {
            string text = Normalize(expressionText);
            if (text.Length == 0)
            {
                return null;
            }
            try
            {
                CompiledCode code = CodeCache.GetOrAdd(text, Compile);
                ScriptScope scope = Engine.Value.CreateScope(new ExpressionScope(context));
                return code.Execute(scope);
            }
            catch (KDException)
            {
                throw;
            }
            catch (SyntaxErrorException ex)
            {
                throw new KDException("BOS", string.Format("表达式语法错误：{0}（表达式：{1}）", ex.Message, expressionText.Trim()), ex);
            }
            catch (Exception ex)
            {
                throw new KDException("BOS", string.Format("表达式计算失败：{0}（表达式：{1}）", ex.Message, expressionText.Trim()), ex);
            }
        }

        private static CompiledCode Compile(string text)
        {
            ScriptSource source = Engine.Value.CreateScriptSourceFromString(text, SourceCodeKind.Expression);
            return source.Compile();
        }

        /// <summary>
        /// 整理表达式：去掉首尾空白，字符串常量之外的大写 AND/OR/NOT 改为 and/or/not，换行改为空格。
        /// </summary>
        public static string Normalize(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }
            text = text.Trim();
            StringBuilder sb = new StringBuilder(text.Length);
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (c == '\'' || c == '"')
                {
                    int start = i;
                    i++;
                    while (i < text.Length && text[i] != c)
                    {
                        i += text[i] == '\\' ? 2 : 1;
                    }
                    i = Math.Min(i + 1, text.Length);
                    sb.Append(text, start, i - start);
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    int start = i;
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_'))
                    {
                        i++;
                    }
                    string word = text.Substring(start, i - start);
                    bool isMember = start > 0 && text[start - 1] == '.';
                    if (!isMember && (word == "AND" || word == "OR" || word == "NOT"))
                    {
                        word = word.ToLowerInvariant();
                    }
                    sb.Append(word);
                }
                else
                {
                    sb.Append(c == '\r' || c == '\n' || c == '\t' ? ' ' : c);
                    i++;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// 传给 .NET 方法的参数：单据行取实体，Python 整数转为目标类型。
        /// </summary>
        internal static object ToClrArgument(object value, Type type)
        {
            if (value is BOSDynamicRow row)
            {
                value = row.ActiveObject;
            }
            if (value == null)
            {
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            }
            if (type.IsInstanceOfType(value))
            {
                return value;
            }
            if (value is BigInteger big)
            {
                value = (decimal)big;
            }
            return ValueConverter.ChangeType(value, type);
        }
    }

    /// <summary>
    /// 表达式的名称空间：按需解析变量、函数与当前行的成员，解析过的名称在本次计算内保留。
    /// </summary>
    internal sealed class ExpressionScope : IDictionary<string, object>
    {
        private readonly ExpressionContext _context;

        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.Ordinal);

        public ExpressionScope(ExpressionContext context)
        {
            _context = context;
        }

        public bool TryGetValue(string key, out object value)
        {
            if (_values.TryGetValue(key, out value))
            {
                return true;
            }
            if (!Resolve(key, out value))
            {
                return false;
            }
            _values[key] = value;
            return true;
        }

        private bool Resolve(string name, out object value)
        {
            value = null;
            if (_context == null || string.IsNullOrEmpty(name) || name.StartsWith("__", StringComparison.Ordinal))
            {
                return false;
            }
            if (_context.TryGetVariable(name, out value))
            {
                return true;
            }
            FunctionManage functions = _context.FunctionManage;
            if (functions != null && functions.TryGetFunction(name, out IFuncDefine define))
            {
                IFuncDefine bound = define.GetFunctionDefine(_context.Context, _context.ActiveRow) ?? define;
                Delegate method = bound.GetFuncDefine() as Delegate;
                if (method == null)
                {
                    throw new KDException("BOS", string.Format("函数“{0}”没有可调用的定义。", name));
                }
                value = new ExpressionFunction(name, method);
                return true;
            }
            return _context.ActiveRow != null && _context.ActiveRow.TryResolveMember(name, out value);
        }

        public object this[string key]
        {
            get
            {
                if (TryGetValue(key, out object value))
                {
                    return value;
                }
                throw new KeyNotFoundException(key);
            }
            set { _values[key] = value; }
        }

        public ICollection<string> Keys
        {
            get { return _values.Keys; }
        }

        public ICollection<object> Values
        {
            get { return _values.Values; }
        }

        public int Count
        {
            get { return _values.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public void Add(string key, object value)
        {
            _values.Add(key, value);
        }

        public void Add(KeyValuePair<string, object> item)
        {
            _values.Add(item.Key, item.Value);
        }

        public void Clear()
        {
            _values.Clear();
        }

        public bool Contains(KeyValuePair<string, object> item)
        {
            return ContainsKey(item.Key);
        }

        public bool ContainsKey(string key)
        {
            return TryGetValue(key, out object value);
        }

        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<string, object>>)_values).CopyTo(array, arrayIndex);
        }

        public bool Remove(string key)
        {
            return _values.Remove(key);
        }

        public bool Remove(KeyValuePair<string, object> item)
        {
            return _values.Remove(item.Key);
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return _values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// 表达式中可调用的函数：参数转为委托的参数类型，实体结果包装为单据行。
    /// </summary>
    internal sealed class ExpressionFunction : System.Dynamic.DynamicObject
    {
        private readonly string _name;

        private readonly Delegate _method;

        private readonly ParameterInfo[] _parameters;

        public ExpressionFunction(string name, Delegate method)
        {
            _name = name;
            _method = method;
            _parameters = method.GetType().GetMethod("Invoke").GetParameters();
        }

        public override bool TryInvoke(InvokeBinder binder, object[] args, out object result)
        {
            args = args ?? new object[0];
            if (args.Length != _parameters.Length)
            {
                throw new KDException("BOS", string.Format("函数“{0}”需要 {1} 个参数，实际为 {2} 个。", _name, _parameters.Length, args.Length));
            }
            object[] values = new object[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                values[i] = PythonExpressionEngine.ToClrArgument(args[i], _parameters[i].ParameterType);
            }
            object value;
            try
            {
                value = _method.DynamicInvoke(values);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
            result = BOSDynamicRow.ToScriptValue(value, null);
            return true;
        }

        public override string ToString()
        {
            return _name;
        }
    }
}

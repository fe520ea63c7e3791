/*
 * Parses Valve Data Format text into a tree of VdfNode objects and provides case-insensitive
 * lookups on it. A recursive-descent parser moves one cursor through the string. A key followed by
 * { becomes a block of child nodes, and any other key becomes a key/value pair. Truncated blocks,
 * unclosed strings and stray braces end the current level without throwing, and only the first
 * top-level node is returned.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Cfg730.Core.Config
{
    /// <summary>VDF 节点（Valve Data Format）。</summary>
    public sealed class VdfNode
    {
        /// <summary>按键查子节点（不区分大小写）。</summary>
        public VdfNode GetNode(string key)
        {
            // Scanning backwards makes the last of several children with the same key win. For
            // example, a 1 followed by a 2 returns the node holding 2.
            for (int i = Children.Count - 1; i >= 0; i--)
            {
                if (string.Equals(Children[i].Key, key, StringComparison.OrdinalIgnoreCase))
                    return Children[i];
            }
            return null;
        }

        /// <summary>按键取子节点的直接值。</summary>
        public string GetValue(string key)
        {
            VdfNode n = GetNode(key);
            // Returns null both when the key is missing and when the child is a block, because
            // blocks never get a Value.
            return n == null ? null : n.Value;
        }

        /// <summary>沿路径取嵌套值；任一层缺失返回 null。</summary>
        public string GetPath(params string[] keys)
        {
            // With no keys, the loop is skipped and this node's own Value is returned.
            VdfNode cur = this;
            foreach (string k in keys)
            {
                if (cur == null) return null;
                cur = cur.GetNode(k);
            }
            return cur == null ? null : cur.Value;
        }

        /// <summary>沿路径取嵌套节点；任一层缺失返回 null。</summary>
        public VdfNode GetPathNode(params string[] keys)
        {
            // With no keys, this node itself is returned.
            VdfNode cur = this;
            foreach (string k in keys)
            {
                if (cur == null) return null;
                cur = cur.GetNode(k);
            }
            return cur;
        }

        public string Key { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// Children keep file order, duplicates included. A block node has children and a null
        /// Value.
        /// </summary>
        public List<VdfNode> Children { get; } = new List<VdfNode>();
    }

    public static class Vdf
    {
        /// <summary>
        /// 解析 VDF 文本为根节点。
        /// 支持注释 //、转义 \n \t \" \\、扁平键值与嵌套块 { }。解析失败返回 null。
        /// </summary>
        public static VdfNode Parse(string text)
        {
            if (text == null) return null;
            // A leading BOM is removed so it is not read as part of the first bare key.
            Parser p = new Parser(text.TrimStart('\uFEFF'));
            // Only one root node is parsed. Text after it is never read; the following SkipTrivia
            // only moves the cursor.
            VdfNode root = p.ParseNode();
            p.SkipTrivia();
            return root;
        }

        /// <summary>递归下降解析器。</summary>
        private sealed class Parser
        {
            private readonly string _s;
            /// <summary>
            /// _i is the shared read position. Every method moves it forward and none moves it
            /// back.
            /// </summary>
            private int _i;

            public Parser(string s) { _s = s; }

            /// <summary>解析单个 key/value 或 key/{...} 节点。</summary>
            public VdfNode ParseNode()
            {
                SkipTrivia();
                string key = ReadToken();
                // Null means no token is here: either the input has ended or there is a brace
                // where a key was expected.
                if (key == null) return null;

                VdfNode node = new VdfNode { Key = key };
                SkipTrivia();
                if (Peek() == '{')
                {
                    _i++; // consume '{'
                    while (true)
                    {
                        SkipTrivia();
                        // Input that ends inside a block returns the children read so far.
                        if (_i >= _s.Length) break;          // 截断不死循环
                        if (Peek() == '}') { _i++; break; }
                        VdfNode child = ParseNode();
                        // A child that cannot start, such as a stray { where a key should be, ends
                        // this block without consuming the brace.
                        if (child == null) break;            // 解析不出就停
                        node.Children.Add(child);
                    }
                }
                else
                {
                    // A key at the end of input gets a null Value. A normal pair such as "a" "1"
                    // gives Key a and Value 1.
                    node.Value = ReadToken(); // 扁平键值对
                }
                return node;
            }

            /// <summary>跳过空白与 // 注释。</summary>
            public void SkipTrivia()
            {
                while (_i < _s.Length)
                {
                    char c = _s[_i];
                    if (char.IsWhiteSpace(c)) { _i++; continue; }
                    if (c == '/' && _i + 1 < _s.Length && _s[_i + 1] == '/')
                    {
                        // Only // starts a comment; a single / is ordinary text. The comment runs
                        // up to the newline, which the next pass skips as whitespace.
                        _i += 2;
                        while (_i < _s.Length && _s[_i] != '\n') _i++;
                        continue;
                    }
                    break;
                }
            }

            private char Peek() { return _i < _s.Length ? _s[_i] : '\0'; }

            /// <summary>读引号字符串或裸词 token。</summary>
            private string ReadToken()
            {
                SkipTrivia();
                if (_i >= _s.Length) return null;
                // The brace is not consumed, so the caller still sees it as block structure.
                if (Peek() == '{' || Peek() == '}') return null;

                if (Peek() == '"')
                {
                    _i++; // consume opening quote
                    StringBuilder sb = new StringBuilder();
                    while (_i < _s.Length)
                    {
                        char c = _s[_i++];
                        if (c == '"') break;
                        // Known escapes become control characters, quotes or backslashes. Any
                        // other escaped character is kept without its backslash, so \x becomes x.
                        // A backslash at the very end of the input is added as it is.
                        if (c == '\\' && _i < _s.Length)
                        {
                            char e = _s[_i++];
                            switch (e)
                            {
                                case 'n': sb.Append('\n'); break;
                                case 't': sb.Append('\t'); break;
                                case 'r': sb.Append('\r'); break;
                                case '"': sb.Append('"'); break;
                                case '\\': sb.Append('\\'); break;
                                default: sb.Append(e); break;
                            }
                        }
                        else sb.Append(c);
                    }
                    return sb.ToString(); // 未闭合字符串：到末尾的内容也算
                }
                else
                {
                    // A bare word ends at whitespace, a brace or the start of a // comment. A
                    // quote inside a bare word is kept as text.
                    int start = _i;
                    while (_i < _s.Length)
                    {
                        char c = _s[_i];
                        if (char.IsWhiteSpace(c) || c == '{' || c == '}') break;
                        if (c == '/' && _i + 1 < _s.Length && _s[_i + 1] == '/') break;
                        _i++;
                    }
                    return _s.Substring(start, _i - start);
                }
            }
        }
    }
}

/*
 * Hosts one IronPython engine for the whole process and lets C# run Python code through it. The
 * private constructor builds the engine and compiles __main__ from its .som file. init then runs
 * that code in a new scope and finds Trampoline.Advance, and postinit sends script output to the
 * developer console and calls DelayedInit. A .som file is its source with every byte XORed against
 * a repeating key, and compiled code is cached by .som path and write time. The other methods
 * call, schedule, read and set names in the shared scope, evaluate expressions and drive an
 * interactive prompt.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Scripting.Hosting;
using IronPython.Hosting;
using Microsoft.Scripting.Runtime;
using Microsoft.Scripting;
using Microsoft.Scripting.Utils;
using IronPython.Runtime;
using IronPython.Runtime.Types;
using System.IO;

namespace Ceville
{
    public class Python : IDisposable
    {
        public ScriptEngine python;
        CodeContext codeContext;
        public ScriptScope scope;
        /// <summary>
        /// Keyed by .som path; the value pairs the compiled code with the file's write time at
        /// compile, so a rewritten .som is compiled again.
        /// </summary>
        private Dictionary<string, KeyValuePair<CompiledCode, DateTime>> compiledFiles = new Dictionary<string, KeyValuePair<CompiledCode, DateTime>>();
        /// <summary>
        /// Keyed by the exact expression text, so two strings that differ only in spacing compile
        /// separately; entries are never removed.
        /// </summary>
        private Dictionary<string, CompiledCode> cachedCodeDic = new Dictionary<string, CompiledCode>();
        /// <summary>
        /// Compiled in the constructor but executed only in init, because the scope does not exist
        /// until then.
        /// </summary>
        CompiledCode main;
        public const string PROMPT = ">>> ";
        public const string PROMPT_CONTINUE = "... ";
        /// <summary>
        /// Repeating XOR key shared by ProcessSource and GetCachedCompiledFile; both must use the
        /// same bytes or decoding produces garbage.
        /// </summary>
        static byte[] loading_message;
        static Python INSTANCE = null;

        static Python()
        {
			loading_message = System.Text.Encoding.ASCII.GetBytes("loading cached script file ...");
	        // Reversal happens before the per-index transform, so each byte's position in the key
	        // comes from the reversed order.
	        Array.Reverse(loading_message);
	        for (int i = 0; i < loading_message.Length; i++) {
				// The byte cast keeps only the low 8 bits of the product plus offset, so every key
				// byte stays in 0..255.
				loading_message[i] = (byte) (loading_message[i] * 7 + i * 10);
			}
        }

        /// <summary>
        /// Reads the singleton's context, which stays null until init has run.
        /// </summary>
        public static CodeContext CODE_CONTEXT { get{ return INSTANCE.codeContext; } }

        internal static Python Instance
        {
            get
            {
                // Built on first access, which also compiles __main__ in the constructor and may
                // rebuild its .som file.
                if (INSTANCE == null)
                    return INSTANCE = new Python();
                return INSTANCE;
            }
        }

        private Python()
        {
            Dictionary<string, object> options = new Dictionary<string, object>();
            options["ExceptionDetail"] = true;
            options["InterpretedMode"] = true;
            python = IronPython.Hosting.Python.CreateEngine(options);

            // Imports from scripts resolve against the working directory, the same place
            // __main__.py is looked up.
            python.SetSearchPaths(new string[] { Environment.CurrentDirectory });
            main = GetCachedCompiledFile("__main__.py");
        }

        internal static void _Init()
        {
            // scope is only set by init, so repeated calls run init once.
            if (Instance.scope == null)
                Instance.init();
        }

        internal void init()
        {
            scope = python.CreateScope();
            codeContext = DefaultContext.Default;
            var lc = python.Runtime.Setup.Options;

            // Later steps depend on this run defining Trampoline, Schedule, actions, DelayedInit
            // and CleanUp in the scope.
            main.Execute(scope);

            PythonModule trampoline = scope.GetVariable<PythonModule>("Trampoline");
            PythonType trampolineClass = (PythonType)trampoline.Get__dict__()["Trampoline"];
            trampolineAdvance = (PythonFunction)trampolineClass.__getattribute__(codeContext, "Advance");
        }

        internal void postinit()
        {
            // Both normal and error output go to the console's input stream, so script prints
            // appear in the dev console.
            python.Runtime.IO.SetOutput(DevConsole.Instance.InStream, DevConsole.Instance.In);
            python.Runtime.IO.SetErrorOutput(DevConsole.Instance.InStream, DevConsole.Instance.In);

            Call("DelayedInit");
        }

        public void Dispose()
        {
            if (python != null)
            {
                try
                {
                    // CleanUp exists only after init has run the main script, hence the scope
                    // check; its failures are logged rather than thrown out of Dispose.
                    if(scope != null)
                        Call("CleanUp");
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }
            // Clearing the engine makes a second Dispose skip the CleanUp call.
            python = null;
        }

        /// <summary>
        /// Turns a .py, .dlg or .som name into compiled code. It regenerates the .som file when its
        /// source's write time differs, then decodes and compiles it unless the cache already holds
        /// code for that .som and write time.
        /// </summary>
        private CompiledCode GetCachedCompiledFile(string sourceFilename)
        {
        	// For "__main__.py" the directory part is empty, so this gives "__main__" and the .som
        	// is "__main__.som" in the working directory.
        	string pathwithoutExtension = Path.Combine(Path.GetDirectoryName(sourceFilename), Path.GetFileNameWithoutExtension(sourceFilename));
            string som = pathwithoutExtension + ".som";
            if(sourceFilename.EndsWith(".som"))
            {
            	// When a .som is requested, a .dlg source wins over a .py; with neither, the
            	// existing .som is used as is.
            	if(File.Exists(pathwithoutExtension + ".dlg"))
            		sourceFilename = pathwithoutExtension + ".dlg";
            	else if(File.Exists(pathwithoutExtension + ".py"))
            		sourceFilename = pathwithoutExtension + ".py";
            	else
            		sourceFilename = null;
            }
            else if(!File.Exists(sourceFilename))
            {
            	sourceFilename = null;
            }
            DateTime uptodate;
            if (sourceFilename != null)
            {
	            uptodate = File.GetLastWriteTimeUtc(sourceFilename);
	            // ProcessSource copies the source's write time onto the .som, so equal times mean
	            // up to date; any difference, older or newer, triggers a rebuild.
	            if (!File.Exists(som) || (uptodate != File.GetLastWriteTimeUtc(som)))
	            {
	                ProcessSource(sourceFilename);
	            }
            }
            if (!File.Exists(som))
            {
            	Console.WriteLine("File not found: " + som);
                // Reached when there is no source and no .som, or when regeneration did not
                // produce one.
                throw new FileNotFoundException("File not found", som);
            }
            DateTime somDate = File.GetLastWriteTimeUtc(som);
            KeyValuePair<CompiledCode, DateTime> entry;
            if (compiledFiles.TryGetValue(som, out entry) && entry.Value == somDate)
            {
                return entry.Key;
            }
            MainClass.SetLoadingText(string.Format(Data.Lang("loading_compile"), som));
            byte [] encoded = File.ReadAllBytes(som);
            int loading_message_len = loading_message.Length;
            for (int i = 0; i < encoded.Length; i++) {
            	// XOR with the same key undoes ProcessSource, restoring the original source bytes.
            	encoded[i] = (byte)(encoded[i] ^ loading_message[i % loading_message_len]);
            }
            // Decoded as Windows-1252, so source files are expected in that single-byte encoding.
            StreamReader reader = new StreamReader(new MemoryStream(encoded), System.Text.Encoding.GetEncoding("windows-1252"));
            string source = reader.ReadToEnd();
            CompiledCode code = python.CreateScriptSourceFromString(source, SourceCodeKind.File).Compile();
            compiledFiles[som] = new KeyValuePair<CompiledCode, DateTime>(code, somDate);
            return code;
        }

        /// <summary>
        /// Writes the masked .som beside the source, replacing its extension; e.g. "scripts/a.dlg"
        /// becomes "scripts/a.som".
        /// </summary>
        public static void ProcessSource(string s)
        {
            string som = Path.Combine(Path.GetDirectoryName(s), Path.GetFileNameWithoutExtension(s) + ".som");
            byte [] decoded = File.ReadAllBytes(s);
            int loading_message_len = loading_message.Length;
            for (int i = 0; i < decoded.Length; i++) {
            	decoded[i] = (byte)(decoded[i] ^ loading_message[i % loading_message_len]);
            }
            File.WriteAllBytes(som, decoded);
            // The matching timestamp is what GetCachedCompiledFile checks to skip regeneration
            // next time.
            File.SetLastWriteTimeUtc(som, File.GetLastWriteTimeUtc(s));
        }

        /// <summary>
        /// Compiles, or reuses, the file and runs it in the shared scope, so its top-level names
        /// become globals there. Every failure is logged with the file name and then rethrown.
        /// </summary>
        internal void Load(string filename)
        {
            Console.WriteLine("Load " + filename);
            // Lets the main loop process pending work before a possibly slow compile.
            MainClass.Pump();
            try
            {
                CompiledCode main = GetCachedCompiledFile(filename);
                main.Execute(scope);
            }
            catch (SyntaxErrorException syntaxError)
            {
                Console.WriteLine("Syntax Error in " + filename + ", Line " + syntaxError.Line + ":" + syntaxError.Column + " - " + syntaxError.Message + "\r\n" + syntaxError.RawSpan);
                throw syntaxError;
            }
            catch (ArgumentNullException er)
            {
            	Console.WriteLine("File not found: " + filename + "\r\n" + er.ToString());
            	throw er;
            }
            catch (FileNotFoundException error)
            {
                Console.WriteLine("File not found: " + error.FileName);
                throw error;
            }
            catch (Exception error)
            {
                Console.WriteLine("Error during load of " + filename + ": " + error.ToString());
                throw error;
            }
        }

        PythonFunction trampolineAdvance;
        /// <summary>
        /// Looks up Trampoline.Advance again on every frame and calls it with the global "actions"
        /// and elapsed time; errors are logged and never rethrown, so one bad frame does not stop
        /// the caller.
        /// </summary>
        internal void Advance(float time)
        {
        	PythonModule trampoline = scope.GetVariable<PythonModule>("Trampoline");
            PythonType trampolineClass = (PythonType)trampoline.Get__dict__()["Trampoline"];
            trampolineAdvance = (PythonFunction)trampolineClass.__getattribute__(codeContext, "Advance");
            try
            {
                trampolineAdvance.__call__(CODE_CONTEXT, scope.GetVariable<object>("actions"), time);
            }
            catch (Exception error)
            {
                Console.WriteLine("Error during Trampoline.Advance: " + error.ToString());
            }
        }

        internal void FastForward(PythonGenerator generator)
        {
            // Uses the function cached by init or the last Advance; passing infinite time together
            // with a generator asks the trampoline to run that generator on to its end.
            trampolineAdvance.__call__(CODE_CONTEXT, scope.GetVariable<object>("actions"), float.PositiveInfinity, generator);
        }

        internal PythonGenerator Schedule(string generatorName, params object[] args)
        {
            return Schedule(generatorName, null, args);
        }

        /// <summary>
        /// Calls the named function, which must return a generator, then hands it to the script's
        /// global Schedule and gives it back so the caller can later FastForward it.
        /// </summary>
        internal PythonGenerator Schedule(string generatorName, string generatorModule, params object[] args)
        {
            PythonGenerator g = (PythonGenerator)Call(generatorName, generatorModule, args);
            PythonFunction schedule = scope.GetVariable<PythonFunction>("Schedule");
            schedule.__call__(CODE_CONTEXT, g);

            return g;
        }

        /// <summary>
        /// Unlike the untyped overloads, failures here are printed and yield default(T) instead of
        /// throwing.
        /// </summary>
        internal T Call<T>(string functionName, string functionModule, params object [] args)
        {
            try
            {
                object o = Call(functionName, functionModule, args);
                // Python truth values may come back as ints; e.g. 1 becomes true and 0 false, so a
                // cast to bool does not fail.
                if (typeof(T) == typeof(bool) && o is int)
                    o = ((int)o != 0);
                return (T)o;
            }
            catch (Exception error)
            {
                Console.WriteLine(codeContext.LanguageContext.FormatException(error));
                return default(T);
            }
        }

        internal object Call(string functionName, params object[] args)
        {
            // Splits at the first dot only: "Trampoline.Advance" gives module "Trampoline" and
            // function "Advance", while "a.b.c" gives module "a" and function "b.c".
            int index = functionName.IndexOf('.');
            string module = null;
            if (index >= 0)
            {
                module = functionName.Substring(0, index);
                functionName = functionName.Substring(index + 1);
            }
            return Call(functionName, module, args);
        }

        internal object Call(string functionName, string functionModule, params object [] args)
        {
        	return this.TryCall(functionName, functionModule, false, args);
        }

        /// <summary>
        /// Resolves the function in the named module's dictionary, or in the global scope when no
        /// module is given. The flag only turns a missing name into a null result.
        /// </summary>
        internal object TryCall(string functionName, string functionModule, bool noErrorIfNotExistant, params object [] args)
        {
            object f = null;
            if (functionModule != null && functionModule.Length > 0)
            {
                PythonModule module = scope.GetVariable<PythonModule>(functionModule);
                if (!module.Get__dict__().TryGetValue(functionName, out f))
                    f = null;
            }
            else
            {
                if (!scope.TryGetVariable(functionName, out f))
                    f = null;
            }

            if (noErrorIfNotExistant && (f == null))
                return null;

            // The found object must be a Python function, or the cast fails.
            return ((PythonFunction)f).__call__(CODE_CONTEXT, args);
        }

        internal T Get<T>(string variableName)
        {
            return Get<T>(variableName, null);
        }

        /// <summary>
        /// With a module name the value comes from that module's dictionary; otherwise from the
        /// global scope.
        /// </summary>
        internal T Get<T>(string variableName, string variableModule)
        {
            if (variableModule != null)
            {
                PythonModule module = scope.GetVariable<PythonModule>(variableModule);
                return (T)module.Get__dict__()[variableName];
            }
            return scope.GetVariable<T>(variableName);
        }

        internal void Set(string variableName, object value)
        {
            scope.SetVariable(variableName, value);
        }

        /// <summary>
        /// Runs statements in the shared scope; errors are printed in Python format and not
        /// rethrown.
        /// </summary>
        internal void Execute(string code)
        {
            try
            {
                ScriptSource source = python.CreateScriptSourceFromString(code, SourceCodeKind.Statements);
                source.Execute(scope);
            }
            catch (Exception error)
            {
                Console.WriteLine(codeContext.LanguageContext.FormatException(error));
            }
        }

        /// <summary>
        /// Compiles each distinct expression once and reuses it; a failed compile adds no cache
        /// entry, so the same text is compiled again next time.
        /// </summary>
        internal T EvaluateCached<T>(string code)
        {
            try
            {
                CompiledCode compiledCode;
                if(cachedCodeDic.TryGetValue(code, out compiledCode))
                {
                	return Evaluate<T>(compiledCode);
                }
                compiledCode = python.CreateScriptSourceFromString(code, SourceCodeKind.Expression).Compile();
                cachedCodeDic.Add(code, compiledCode);
                return Evaluate<T>(compiledCode);
            }
            catch (Exception error)
            {
                Console.WriteLine("Error when evaluating " + code + ": ");
                Console.WriteLine(codeContext.LanguageContext.FormatException(error));
                return default(T);
            }
        }

        private T Evaluate<T>(CompiledCode compiledCode)
        {
            object o = compiledCode.Execute(scope);
            // Same int-to-bool rule as Call<T>.
            if (typeof(T) == typeof(bool) && o is int)
                o = ((int)o != 0);
            return (T)o;
        }

        /// <summary>
        /// Compiles on every call, unlike EvaluateCached.
        /// </summary>
        internal T Evaluate<T>(string code)
        {
            try
            {
                ScriptSource source = python.CreateScriptSourceFromString(code, SourceCodeKind.Expression);
                return source.Execute<T>(scope);
            }
            catch (Exception error)
            {
                Console.WriteLine(codeContext.LanguageContext.FormatException(error));
                return default(T);
            }
        }

        /// <summary>
        /// Holds the lines of the current multi-line statement; it is reset whenever a statement
        /// runs or fails to parse.
        /// </summary>
        StringBuilder commandBuilder = new StringBuilder();
        int autoIndentSize;
        /// <summary>
        /// Feeds one console line. It returns PROMPT when the buffered code ran or was rejected,
        /// and PROMPT_CONTINUE when more lines are needed; write carries output for the console and
        /// autoindent the spaces to prefill on the next line.
        /// </summary>
        internal string ExecuteInteractive(string line, out string write, out string autoindent)
        {
            // Checked against the indent suggested for this line, before autoIndentSize is updated
            // for the next one.
            bool forceExecute = IsConsideredABlankLine(line, autoIndentSize);
            commandBuilder.Append(line);
            commandBuilder.Append("\n");
            string code = commandBuilder.ToString();

            var source = python.CreateScriptSourceFromString(code, SourceCodeKind.InteractiveCode);
            ScriptCodeParseResult result;
            try
            {
                result = source.GetCodeProperties();
            }
            catch (Exception e)
            {
                commandBuilder = new StringBuilder();
                autoIndentSize = 0;
                write = "Exception when executing interactive code: " + e.Message;
                autoindent = string.Empty;
                return PROMPT;
            }

            // A blank or auto-indent-only line forces a block such as a for loop to be treated as
            // finished.
            if (SourceCodePropertiesUtils.IsCompleteOrInvalid(result, forceExecute))
            {
                commandBuilder = new StringBuilder();
                autoIndentSize = 0;
                autoindent = string.Empty;

                if (result == ScriptCodeParseResult.Invalid || string.IsNullOrEmpty(code))
                {
                    write = Environment.NewLine;
                }
                else
                {
                    try
                    {
                        source.Execute(scope);
                        write = string.Empty;
                        object o;
                        try
                        {
                            // "_" holds the last expression result at the prompt; if it cannot be
                            // read, nothing is auto-scheduled.
                            o = IronPython.Hosting.Python.GetBuiltinModule(python).GetVariable<object>("_");
                        }
                        catch (Exception) { o = null; }
                        // Typing an expression that yields a generator or action schedules it at
                        // once, as if passed to Schedule.
                        if(o is PythonGenerator || o is Actions.IAction)
                        {
                            python.Runtime.IO.OutputWriter.WriteLine("Autoexecuting generator ...");
                            Call("Schedule", o);
                            // Removing "_" stops the same generator from being scheduled again.
                            IronPython.Hosting.Python.GetBuiltinModule(python).RemoveVariable("_");
                        }
                    }
                    catch (Exception e)
                    {
                        write = codeContext.LanguageContext.FormatException(e);
                    }
                }

                return PROMPT;
            }

            // Keeps the line's leading spaces and adds 2 after a colon; e.g. "  if x:" gives 2 + 2
            // = 4 spaces for the next line.
            autoIndentSize = line.Length - line.TrimStart().Length + (line.TrimEnd().EndsWith(":") ? 2 : 0);
            autoindent = new string(' ', autoIndentSize);

            write = string.Empty;
            return PROMPT_CONTINUE;
        }



        /// <summary>
        /// True for an empty line, or for a line of only whitespace exactly as long as the
        /// suggested indent; e.g. with indent 4, "    " counts as blank but "  " does not.
        /// </summary>
        private static bool IsConsideredABlankLine(string line, int autoIndentSize)
        {
            return line.Length == 0 || (autoIndentSize != 0 && line.Trim().Length == 0 && line.Length == autoIndentSize);
        }

        /// <summary>
        /// Accepts only boxed int, float or double; any other type, such as long, throws.
        /// </summary>
        public static float AsFloat(object o)
        {
            Type t = o.GetType();

            if (t == typeof(int))
                return (int)o;
            if (t == typeof(float))
                return (float)o;
            if (t == typeof(double))
                return (float)((double)o);

            throw new Exception("Invalid type for a AsFloat parameter: " + t);
        }

        /// <summary>
        /// Same conversions as AsFloat, but an unsupported type gives null instead of an exception.
        /// </summary>
        public static float? TryAsFloat(object o)
        {
            Type t = o.GetType();

            if (t == typeof(int))
                return (float)((int)o);
            if (t == typeof(float))
                return (float)o;
            if (t == typeof(double))
                return (float)((double)o);

            return null;
        }

        public static void Print(object o)
        {
            Console.WriteLine(o);
        }

        public static string FormatException(Exception e)
        {
            // Before the singleton exists there is no Python context, so plain .NET formatting is
            // used.
            if(INSTANCE == null)
                return e.ToString();
            return INSTANCE.codeContext.LanguageContext.FormatException(e);
        }
    }
}

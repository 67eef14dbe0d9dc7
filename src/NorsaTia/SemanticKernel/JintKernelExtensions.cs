/*
 * Turns a JavaScript source text into Semantic Kernel functions that run on the Jint engine. Parse
 * reads the script once through JsParser and builds one MethodConfig shared by all functions. For
 * each named function in the JSDoc metadata it builds a MethodContext holding parameter and return
 * metadata, then registers a delegate. On each call the delegate creates a new Engine, loads the
 * log, kernel, fetch, Handlebars and import modules, runs the env and secrets constants with the
 * code, invokes the function, and converts the result to the declared return type. Module files
 * resolve against a "js" folder next to the application.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using NorsaTia.SemanticKernel.DocParser;
using NorsaTia.SemanticKernel.JintHelper;
using Jint;
using Jint.Native;
using Jint.Native.Object;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.Services;
using static NorsaTia.SemanticKernel.JintHelper.JintEngineExtensions;

namespace NorsaTia.SemanticKernel;

public static class JintKernelExtensions
{
    /// <summary>
    /// Prepends a JavaScript debug function that parses the input JSON and spreads its values, in
    /// key order, as positional arguments to the named function through eval. It then stringifies
    /// the result. For example, functionName "add" with input {"x":1,"y":2} evaluates add(1,2). Key
    /// order decides argument position; key names play no part.
    /// </summary>
    public static async Task<string> DebugJsWithKernel(string JsCode, string functionName, string functionInput,
        Kernel kernel, ILoggerFactory loggerFactory = null)
    {
        var debugCode = @"/**
* debug function 
* @param {string} functionName debug this function
* @param {string} input  input json data with{x,y}
* @return {string} a json result 
*/
function debug(functionName,input) {

const jsonObject = JSON.parse(input);

return JSON.stringify(eval(`${functionName}(...Object.values(${JSON.stringify(jsonObject)}))`));

}" + "\n\n//Debug Code\n\n\n" + JsCode;

        // Any earlier "Js" plugin is removed first, so repeated debug calls register their
        // functions under the same plugin name again.
        if (kernel.Plugins.TryGetPlugin("Js", out var previous)) kernel.Plugins.Remove(previous);
        // No kernel is passed to Parse here, so the script gets no kernel module, only the log and
        // fetch modules.
        kernel.Plugins.AddFromFunctions("Js", Parse(debugCode, loggerFactory: loggerFactory));
        var arguments = new KernelArguments
        {
            ["functionName"] = functionName,
            ["input"] = functionInput
        };
        return await kernel.InvokeAsync<string>("Js", "debug", arguments);
    }

    /// <summary>
    /// Rewrites a plugin script as an ES module: it declares env as a constant and exports env plus
    /// every named function. With functions foo and bar, the tail is " export {env};  export  {
    /// foo,bar };".
    /// </summary>
    public static string ConvertPluginToModuleCode(string jscode, Dictionary<string, object> envData = null)
    {
        var envDataStr = envData == null ? "{}" : JsonSerializer.Serialize(envData);
        var exportstr = string.Join(",", JsParser.GetFunctionsMeta(JsParser.Parse(jscode, JsBasePath, NullLogger.Instance))
            .Where(f => f.Name != null).Select(f => f.Name));
        var exportCode = " export {env};" + " " + " export  {  " + exportstr + " };";
        return $"const env = {envDataStr}\n\n\n" + jscode + " \n\n\n" + exportCode + "\n\n";
    }

    /// <summary>
    /// Adapter overload. Combining the delegates runs engineSetup and then customizeEngine, and a
    /// null side is simply dropped. Only the first non-null of secrets, credentials and variables
    /// is used; they are not merged.
    /// </summary>
    public static KernelFunction[] Parse(this string jscode, Kernel kernel, ILoggerFactory loggerFactory,
        Dictionary<string, object> envData, Action<Options> jintOptions = null, Action<Engine> engineSetup = null,
        IReadOnlyDictionary<string, string> secrets = null, Action<Engine> customizeEngine = null,
        IReadOnlyDictionary<string, string> credentials = null, IReadOnlyDictionary<string, string> variables = null) =>
        Parse(jscode, kernel, loggerFactory, envData, jintOptions, engineSetup + customizeEngine,
            secretsData: secrets ?? credentials ?? variables);

    public static KernelFunction[] Parse(this string jscode, Kernel kernel = null,
        ILoggerFactory loggerFactory = null, Dictionary<string, object> envData = null,
        Action<Options> jintInitOptionsAction = null, Action<Engine> jintInitLogicAction = null,
        HttpClient httpClient = null, Dictionary<string, string> httpOption = null,
        bool isLoadFullFunctions = true, bool isModuleFileBased = true,
        HashSet<(string Name, string Code)> moduleListTextBased = null,
        IReadOnlyDictionary<string, string> secretsData = null)
    {
        var logger = loggerFactory?.CreateLogger(typeof(JintKernelExtensions)) ?? NullLogger.Instance;
        // The script is parsed once; the resulting context supplies the import code, scope code,
        // import flag and module list for every function built below.
        var moduleParseContext = JsParser.Parse(jscode, JsBasePath, logger);
        var envDataStr = envData == null ? "{}" : JsonSerializer.Serialize(envData);
        var secretsStr = secretsData == null ? "{}" : JsonSerializer.Serialize(secretsData);
        // This prefix goes in front of every function body, so env and secrets are global
        // constants, followed by the script's import statements.
        var importStr = $"const env = {envDataStr}\nconst secrets = {secretsStr}\n\n" +
                        moduleParseContext.ImportCodeParts + " ";
        // One config object is shared by every function from this call. EnvData is copied, so
        // later edits to the caller's dictionary do not reach the metadata.
        var methodConfig = new MethodConfig
        {
            Logger = logger, IsModuleFileBased = isModuleFileBased, ModuleListTextBased = moduleListTextBased ?? [],
            Kernel = kernel, HttpClient = httpClient, HttpOption = httpOption,
            IsIncludeImportDeclaration = moduleParseContext.IsIncludeImportDeclaration,
            ImportModuleList = moduleParseContext.ImportModuleList,
            EnvData = envData == null ? new Dictionary<string, object>() : new Dictionary<string, object>(envData)
        };

        var list = new List<KernelFunction>();
        foreach (var functionMeta in JsParser.GetFunctionsMeta(moduleParseContext))
            if (functionMeta.Name != null)
            {
                logger.LogDebug("JS 方法名 : " + functionMeta.Name + " @method " + functionMeta.Method);
                // When isLoadFullFunctions is true the whole script scope is loaded, so helper
                // functions stay callable; otherwise only this function's own code is kept.
                var methodCode = isLoadFullFunctions
                    ? moduleParseContext.ScopeCode
                    : JsParser.GetCodeByName(moduleParseContext, functionMeta.Name);
                // Storing the assembled code on the metadata matters: the Handlebars check, the
                // #enum_ evaluation and execution all read it later.
                functionMeta.Code = $"\n\n{importStr} \n\n\n{methodCode}\n";
                var methodContext = CreateMethodContext(methodConfig, functionMeta);

                // Each loop pass has its own methodContext variable, so each delegate invokes its
                // own function.
                list.Add(KernelFunctionFactory.CreateFromMethod(
                    (KernelArguments variables) =>
                    {
                        try
                        {
                            logger.LogDebug("JS 执行函数 " + methodContext.FunctionMeta.Name);
                            // A new engine is built on every call, so no JavaScript state carries
                            // over between invocations.
                            var engine = new Engine(InitOptionAction(jintInitOptionsAction, methodContext));
                            // The caller's setup runs on the bare engine, before any module is
                            // loaded or script executed.
                            if (jintInitLogicAction != null) jintInitLogicAction(engine);
                            engine.LoadJintModules(methodContext);
                            var jintArgs = CreateJintArgs(variables, methodContext);
                            logger.LogDebug("JS 执行代码 " + methodContext.FunctionMeta.Code);
                            // Executing the code defines the functions and the env/secrets
                            // globals; Invoke below can find the function name only after this
                            // step.
                            engine.Execute(methodContext.FunctionMeta.Code);
                            // Arguments are passed by position in parameter order. Unwrapping a
                            // promise lets async JavaScript functions return their settled value.
                            var result = engine
                                .Invoke(methodContext.FunctionMeta.Name, jintArgs.ToArray())
                                .UnwrapIfPromise();
                            logger.LogDebug(
                                $"JS 返回值： {result}  isArray : {result.IsArray()} type : {result.GetType()}");
                            // Undefined and null return values both become a C# null before any
                            // typed conversion is attempted.
                            if (result.IsUndefined() || result.IsNull())
                            {
                                logger.LogDebug("JS 返回了 NULL");
                                return null;
                            }

                            return ReturnTypedParameter(methodContext.ReturnType, result, logger);
                        }
                        catch (Exception e)
                        {
                            // The error is logged and rethrown unchanged, so the kernel still sees
                            // the original exception.
                            logger.LogError("JS  执行发生错误 {e}", e);
                            throw;
                        }
                    },
                    new KernelFunctionFromMethodOptions
                    {
                        FunctionName = methodContext.FunctionMeta.Name,
                        Description = methodContext.FunctionMeta.Description,
                        Parameters = methodContext.Parameters,
                        ReturnParameter = methodContext.ReturnParameter,
                        LoggerFactory = loggerFactory,
                        AdditionalMetadata = new ReadOnlyDictionary<string, object>(
                            methodContext.AdditionalMetadata)
                    }));
            }

        return list.ToArray();
    }

    /// <summary>
    /// Builds the engine options by combining the caller's options, or the defaults, with a second
    /// action that runs afterwards. A caller-supplied action replaces the defaults entirely, so the
    /// memory and timeout limits then apply only if the caller sets them.
    /// </summary>
    private static Action<Options> InitOptionAction(Action<Options> jintInitOptionsAction,
        MethodContext methodContext)
    {
        return (jintInitOptionsAction ?? GetDefaultOption()) + (options =>
        {
            // Modules are enabled, rooted at JsBasePath, when the function carries module metadata
            // or the script has import declarations.
            if (methodContext.FunctionMeta.Modules != null || methodContext.Config.IsIncludeImportDeclaration)
                options.EnableModules(JsBasePath);

            // Only functions declared to return "dynamic" get CustomStringExtensions available as
            // extension methods inside the script.
            if (methodContext.ReturnType == "dynamic")
                options.AddExtensionMethods(typeof(CustomStringExtensions));
        });
    }

    private static MethodContext CreateMethodContext(MethodConfig methodConfig, JSDocFunction functionMeta)
    {
        var parameters = CreateKernelParameter(functionMeta, methodConfig.Logger);
        var returnType = functionMeta.Returns?.Type ?? "object";
        var returnParameter = new KernelReturnParameterMetadata
        {
            Description = functionMeta.Returns == null ? "" : functionMeta.Returns?.Description,
            ParameterType = functionMeta.Returns == null
                ? typeof(void)
                : Type.GetType(TypeMapper.MapJsTypeToCsTypeName(returnType)),
            Schema =
                KernelJsonSchema.Parse("{ " +
                                       TypeMapper.MapJsTypeToJsonSchema(returnType) +
                                       "  }")
        };
        // Additional metadata starts as a copy of the env data. The _mcp and _api flags are added
        // only when true; Add throws if envData already has that key.
        var additionalMetadata = new Dictionary<string, object>(methodConfig.EnvData);
        if (functionMeta.IsMcp) additionalMetadata.Add("_mcp", functionMeta.IsMcp);
        if (functionMeta.IsApi) additionalMetadata.Add("_api", functionMeta.IsApi);
        return new MethodContext
        {
            Config = methodConfig, Parameters = parameters, FunctionMeta = functionMeta,
            ReturnType = returnType, ReturnParameter = returnParameter,
            AdditionalMetadata = additionalMetadata
        };
    }

    /// <summary>
    /// Loading order: logging first, then the kernel module (only with a kernel), Handlebars (only
    /// when the code text contains "Handlebars."), fetch, and last the import modules.
    /// </summary>
    private static Engine LoadJintModules(this Engine engine, MethodContext methodContext)
    {
        engine.LoadLogModule(methodContext.Config.Logger);
        if (methodContext.Config.Kernel is not null)
            engine.LoadKernelModule(methodContext.Config.Kernel, methodContext.Config.Logger);

        if (methodContext.FunctionMeta.Code is not null &&
            methodContext.FunctionMeta.Code.Contains("Handlebars.")) engine.LoadHandlebars();

        engine.LoadFetchModule(methodContext.Config.HttpClient, methodContext.Config.HttpOption);
        engine.LoadImportModules(methodContext);
        return engine;
    }

    /// <summary>
    /// The default limits come to 10,485,760 bytes of memory and 120 seconds of run time per
    /// engine.
    /// </summary>
    private static Action<Options> GetDefaultOption()
    {
        return options =>
        {
            //限制内存10M
            options.LimitMemory(10 * 1024 * 1024);
            //限制超时时间2 分钟
            options.TimeoutInterval(TimeSpan.FromSeconds(120));
        };
    }

    /// <summary>
    /// Entries with an empty name are skipped. The type is lower-cased and defaults to "string". A
    /// parameter is required exactly when it has no default.
    /// </summary>
    private static List<KernelParameterMetadata> CreateKernelParameter(JSDocFunction js_func, ILogger logger)
    {
        // 将提取的函数转换为KernelFunctionMetadata
        var parameters = new List<KernelParameterMetadata>();
        foreach (var it in js_func.Parameters)
            if (!string.IsNullOrEmpty(it.Name))
            {
                var js_para_type = it.Type?.ToLower() ?? "string";
                var js_para_type_inCsType = TypeMapper.MapJsTypeToCsTypeName(js_para_type);

                logger.LogDebug($"JS para name : " +
                                it.Name + " type: " + js_para_type + "  default : " +
                                (it.Default == null ? "null" : it.Default) + " desc: " + it.Description +
                                "  MapJsTypeToCsTypeName: " + js_para_type_inCsType);
                var enum_value = "";
                // With "#enum_NAME" in the description, the text between the first and second '#'
                // loses "enum_". NAME is then evaluated after the function code in a plain Engine.
                // For "- fruit #enum_FRUITS" it evaluates FRUITS, which must hold a string,
                // because AsString throws otherwise. That string is placed in the schema verbatim
                // as the enum value.
                if (it.Description is not null && it.Description.Contains("#enum_"))
                {
                    var enum_name = it.Description.Split('#')[1].Replace("enum_", "");
                    logger.LogDebug("JS enum_name : " + enum_name + " ");
                    var code = $"{js_func.Code} \n;;;\n{enum_name};";
                    enum_value = new Engine().Evaluate(code).AsString();
                    logger.LogDebug("JS enum_value : " + enum_value);
                }

                // For an inline list, "#enum: k, m, b" becomes ,"enum":["k","m","b"]. Quotes are
                // removed, the text is split on commas, and each item is trimmed and quoted again.
                var enums = it.Description switch
                {
                    //字符串枚举
                    // "properties": {
                    //     "FilterType": {
                    //         "type": "string",
                    //         "enum": [
                    //           "k",
                    //           "m",
                    //           "b"
                    //         ]
                    //       }
                    //   },
                    not null when it.Description.Contains("#enum:") =>
                        $",\"enum\":[{string.Join(",", it.Description.Split('#')[1].Replace("enum:", "").Trim().Replace("\"", "")
                            .Split(",").Select(x => $"\"{x.Trim()}\""))}]",
                    not null when it.Description.Contains("#enum_") =>
                        $",\"enum\":{enum_value}",
                    _ => ""
                };
                // Surrounding double quotes, then single quotes, are stripped from the default, so
                // "'abc'" becomes abc. Defaults are always handed on as strings.
                var p_default_value = it.Default == null ? null : it.Default.ToString().Trim('"').Trim('\'');
                // The schema object is the mapped type fragment followed by the optional enum
                // fragment, parsed below by KernelJsonSchema.
                var p_json =
                    $$"""
                      {  {{TypeMapper.MapJsTypeToJsonSchema(js_para_type)}} {{enums}} }
                      """;
                logger.LogDebug("JS " + it.Name + "  Description : " + it.Description);
                logger.LogDebug("JS json : " + p_json + " ");


                // Leading dashes from JSDoc's "- text" style are removed from the description. For
                // types other than "object", Type.GetType may yield null when the mapped name is
                // not found.
                parameters.Add(new KernelParameterMetadata(it.Name)
                {
                    Description = it.Description?.TrimStart('-').Trim(),
                    DefaultValue = p_default_value,
                    IsRequired = it.Default == null,
                    ParameterType = js_para_type == "object" ? typeof(object) : Type.GetType(js_para_type_inCsType),
                    Schema = KernelJsonSchema.Parse(p_json)
                });
            }


        return parameters;
    }



    /// <summary>
    /// Converts the JavaScript result according to the declared JSDoc return type. Integer casts
    /// drop the fraction, so 3.9 becomes 3 and -2.7 becomes -2. An unknown type name goes through
    /// Convert.ChangeType to the mapped type, or to string when that name resolves to no type.
    /// Values that are not IConvertible are returned unchanged.
    /// </summary>
    private static object ReturnTypedParameter(string js_return_type, JsValue data, ILogger logger)
    {
        switch (js_return_type)
        {
            case "date":
                return data.AsDate().ToDateTime();
            case "boolean":
                return data.AsBoolean();
            case "array" or "[]":
                return data.AsArray().Select(x => x.ToObject()).ToArray();
            case "array.string" or "string[]":
                return data.AsArray().Select(x => x.AsString()).ToArray();
            case "array.integer" or "integer[]":
                return data.AsArray().Select(x => (int)x.AsNumber()).ToArray();
            case "array.number" or "number[]":
                return data.AsArray().Select(x => x.AsNumber()).ToArray();
            case "string":
                return data.AsString();
            case "number":
                return data.AsNumber();
            case "integer":
                return (int)data.AsNumber();
            case "object":
                return data.ToObject();
            case "dynamic":
                return data.ToObject();
            default:
                logger.LogWarning("JS 尝试强制转换");
                var value = data.ToObject();
                var returnObj = value is IConvertible ? Convert.ChangeType(value,
                    Type.GetType(TypeMapper.MapJsTypeToCsTypeName(js_return_type)) ?? typeof(string)) : value;
                logger.LogWarning($"JS 最终返回类型 {js_return_type}   结果  {data}");
                return returnObj;
        }
    }

    /// <summary>
    /// Builds the positional argument list in declared parameter order. A missing key adds the
    /// default value, even a null one, so later positions stay aligned.
    /// </summary>
    private static List<object> CreateJintArgs(KernelArguments variables, MethodContext methodContext)
    {
        var inputs = new List<object>();
        var logger = methodContext.Config.Logger;
        foreach (var parameter in methodContext.Parameters)
        {
            logger.LogDebug($"--- parameter : {parameter.Name} - default : {parameter.DefaultValue} - type : {parameter.ParameterType}");
            if (variables.Count(p => p.Key.Equals(parameter.Name)) <= 0)
            {
                inputs.Add(parameter.DefaultValue);
                continue;
            }

            var item = variables.Where(p => p.Key.Equals(parameter.Name)).FirstOrDefault();
            logger.LogDebug($"JS 传入参数：   {item}  ");
            if (item.Value != null) logger.LogDebug($"JS 传入的值类型：   {item.Value.GetType()}  ");
            logger.LogDebug($"JS 约定的类型:   {parameter.ParameterType}  ");

            // Parameters of type object receive the raw value with no conversion.
            if (parameter.ParameterType != null && parameter.ParameterType.ToString() == "System.Object")
                inputs.Add(item.Value);
            else if (item.Value is not null && item.Value.ToString() is not null &&
                     parameter.ParameterType is not null
                     && parameter.ParameterType != item.Value.GetType()
                     && parameter.ParameterType.ToString().Contains("[]")
                     && item.Value.GetType() == typeof(string)
             )
            {
                logger.LogDebug($"===={item.Value}=======");
                // A string given for an array-typed parameter is parsed as JSON, so "[1,2]"
                // arrives as a JavaScript array. Non-array JSON makes AsArray throw.
                var jsValue = ParseJsonArgument(item.Value.ToString());
                inputs.Add(jsValue.AsArray());
            }
            else if (item.Value is not null && item.Value.ToString() is not null
                                            && parameter.ParameterType is not null
                                            && parameter.ParameterType != item.Value.GetType()
                                            && item.Value.GetType() == typeof(string)
                    )
            {
                // A string given for any other non-string type is parsed as JSON: "42" becomes a
                // number and "true" a boolean. Text that is not valid JSON makes the parser throw.
                inputs.Add(ParseJsonArgument(item.Value.ToString()));
            }
            else if (item.Value is not null && item.Value.GetType() == typeof(System.Text.Json.JsonElement))
            {
                var jsonStr = System.Text.Json.JsonSerializer.Serialize(item.Value);
                logger.LogDebug("JS JsonElement 传入参数： " + jsonStr);
                // A JsonElement is serialized back to text and reparsed, so it reaches the script
                // as a plain JavaScript value.
                var jsValue = ParseJsonArgument(jsonStr);
                inputs.Add(jsValue);
            }
            else
            {
                // If the conversion yields null, the default is used. If that is null too, a
                // required parameter throws and an optional one adds nothing.
                object convertedValue = Convert.ChangeType(item.Value, parameter.ParameterType ?? typeof(string)) ??
                                    parameter.DefaultValue;
                if (convertedValue != null)
                {
                    logger.LogDebug($"JS 转换成功  {convertedValue}  ");
                    inputs.Add(convertedValue);
                }
                else
                {
                    if (parameter.IsRequired)
                        throw new KeyNotFoundException(
                            $"JS No variable found in context to use as an argument for the '{parameter.Name}' parameter of the '{methodContext.FunctionMeta.Name}' Jint Plugin.");
                }
            }
        }

        return inputs;
    }

    /// <summary>
    /// A separate bare engine is used only for its JSON parser.
    /// </summary>
    private static JsValue ParseJsonArgument(string text)
    {
        var engine = new Engine();
        return new Jint.Native.Json.JsonParser(engine).Parse(text);
    }

    private static Engine LoadImportModules(this Engine engine, MethodContext methodContext)
    {
        // 加载各个源码模块的require_xxx
        if (methodContext.Config.IsIncludeImportDeclaration && methodContext.Config.IsModuleFileBased)
            foreach (var tuple in methodContext.Config.ImportModuleList)
            {
                // Each import from the script is loaded by path and bound to the global name
                // require_ followed by the module name.
                var m = engine.Modules.Import(tuple.ModulePath);
                engine.SetValue("require_" + tuple.ModuleName, m);
            }

        if (methodContext.Config.IsModuleFileBased)
        {
            // In file mode, a @module tag loads ./modules/<Default>.js under the base path and
            // binds it under the tag's Name.
            if (methodContext.FunctionMeta.Modules?.Name != null)
            {
                methodContext.Config.Logger.LogDebug(
                    $"JS 模块 name: {methodContext.FunctionMeta.Modules.Name} default: {methodContext.FunctionMeta.Modules.Default} des: {methodContext.FunctionMeta.Modules.Description}");
                var m = engine.Modules.Import("./modules/" + methodContext.FunctionMeta.Modules.Default + ".js");
                engine.SetValue(methodContext.FunctionMeta.Modules.Name, m);
            }
        }


        // 当开启模块文本模式, 优先加载自定义的模块, 允许覆盖
        // 如果加载了requrie, 那么加载的源码模块必须存在
        if (!methodContext.Config.IsModuleFileBased && methodContext.Config.ModuleListTextBased != null)
        {
            // Reverse works on a copy, so the configured set stays untouched.
            var moduleListTextBased = methodContext.Config.ModuleListTextBased.ToList();
            moduleListTextBased.Reverse();
            foreach (var tuple in moduleListTextBased)
            {
                var textModuleName = tuple.Name;
                var textModuleCode = tuple.Code;
                methodContext.Config.Logger.LogDebug("JS loading module " + textModuleName);
                engine.Modules.Add(textModuleName, textModuleCode);
            }

            // Only text modules named in the script's import list are imported and bound as
            // require_ globals; the others stay registered for import statements to resolve.
            foreach (var tuple in moduleListTextBased)
            {
                var textModuleName = tuple.Name;
                if (methodContext.Config.ImportModuleList.Count(r => r.ModuleName == textModuleName) > 0)
                {
                    var m = engine.Modules.Import(textModuleName);
                    engine.SetValue("require_" + textModuleName, m);
                }
            }
        }

        return engine;
    }

    /// <summary>
    /// Path.Combine returns fileName itself when it is an absolute path.
    /// </summary>
    public static string GetJsBaseFile(string fileName)
    {
        return Path.Combine(JsBasePath, fileName);
    }

    private static string? _jsBasePath;

    /// <summary>
    /// The base path is worked out on first access and then cached for the process.
    /// </summary>
    public static string JsBasePath => _jsBasePath ??= GetJsBasePath();


    private static string GetJsBasePath()
    {
        // RelativeSearchPath is used when set, otherwise BaseDirectory. The "js" folder is created
        // if it is absent, so module resolution always has a root.
        var rootDir = new DirectoryInfo(AppDomain.CurrentDomain.RelativeSearchPath ?? AppDomain.CurrentDomain.BaseDirectory);
        var jsBasePath = Path.Combine(rootDir.FullName, "js");
        if (!Directory.Exists(jsBasePath)) Directory.CreateDirectory(jsBasePath);
        return jsBasePath;
    }
}

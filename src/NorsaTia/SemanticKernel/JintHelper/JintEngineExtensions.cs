/*
 * Installs JavaScript libraries and host bridges into a Jint Engine through chainable extension
 * methods that each return the same engine. The library loaders evaluate script text read by
 * ReadEmbeddedResource, so a wrong resource name fails with FileNotFoundException before anything
 * runs. LoadKernelModule exposes a kernel object whose two async functions turn script settings
 * into OpenAI execution settings and call Semantic Kernel, then evaluates the ChatHistory script.
 * LoadFetchModule installs a fetch-like function backed by HttpClient and defines http_send on top
 * of it. LoadLogModule routes log and console.log to an ILogger as JSON text.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using Jint;
using Jint.Native;
using Jint.Native.Json;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Extensions.Logging;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel.Connectors.OpenAI;
using Microsoft.Extensions.DependencyInjection;
using System.Dynamic;
using System.Net.Http;
using Jint.Native.Object;
using Microsoft.Extensions.Http;
using System.Collections;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace NorsaTia.SemanticKernel.JintHelper
{

    public static  class JintEngineExtensions
    {
        /// <summary>
        /// Shared by every engine and every call; fetch uses it only when LoadFetchModule received
        /// no HttpClient.
        /// </summary>
        private static readonly IHttpClientFactory HttpClientFactory;

        /// <summary>
        /// A private service collection, separate from any application container, exists only to
        /// obtain a working IHttpClientFactory once per process.
        /// </summary>
        static JintEngineExtensions() {
            var services = new ServiceCollection();
            services.AddHttpClient();
            HttpClientFactory=services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        }
        public static Engine LoadSheetJs(this  Engine engine)
        {
            // The SheetJS scripts read a `global` variable, so it is aliased to globalThis first;
            // the shim is then evaluated before the full bundle, and that order is kept.
            engine.Evaluate("global = globalThis;");
            engine.Evaluate(ReadEmbeddedResource("NorsaTia.SemanticKernel.js.sheetjs.shim.min.js"));
            engine.Evaluate(ReadEmbeddedResource("NorsaTia.SemanticKernel.js.sheetjs.xlsx.full.min.js"));
            return engine;
        }

        public static Engine LoadMongoQueryToPgJsonb(this Engine engine) {
          // The resource is registered as an ES module named "mtopsql", imported, exposed as PG,
          // and its mToPsql export bound to a global const; calling this twice on one engine
          // redeclares that const, which JavaScript rejects.
          engine .Modules.Add("mtopsql",ReadEmbeddedResource("NorsaTia.SemanticKernel.js.pg.pg.js"));
          var module= engine.Modules.Import("mtopsql");
          engine.SetValue("PG",module);
          engine.Evaluate("const mToPsql = PG.mToPsql;");
          return engine;
        }

        public static Engine LoadHandlebars(this  Engine engine)
        {
         
          engine.Evaluate(ReadEmbeddedResource("NorsaTia.SemanticKernel.js.handlebars.handlebars.min.js"));
            return engine;
        }

        public static Engine LoadChatHistorySKModule(this Engine engine) {
            engine.Evaluate(ReadEmbeddedResource("NorsaTia.SemanticKernel.js.sk.ChatHistory.js"));
            return engine;
        }

        public static Engine LoadKernelModule(this  Engine engine,Kernel kernel,ILogger logger)
        {
          

             
          engine.SetValue("kernel",new { 
                invokePromptJson=new Func<string , dynamic ,   dynamic, Task<string>>(async (templateString,templateArgs,settings)=>{
                      // Settings rule: a string is used verbatim as JSON, any other non-null value
                      // is serialized with System.Text.Json, and null leaves "{}", which
                      // deserializes to default settings.
                      string executionDefaultSettingsJson = "{}";
                    

             

                    if (settings is not null  &&  settings is not string ) {
                         executionDefaultSettingsJson  = JsonSerializer.Serialize(settings);
                        
                    }
                    if (settings is not null  &&  settings is  string) {
                        executionDefaultSettingsJson=settings;
                    }
                    logger.LogDebug("JS prompt settings : " + executionDefaultSettingsJson);
                    var promptExecutionSettings =JsonSerializer.Deserialize<OpenAIPromptExecutionSettings >(executionDefaultSettingsJson);
                    // Stored under the key "default"; the dictionary stays empty only when the
                    // JSON text is the literal null, since Deserialize returns null just for that.
                    var settingsHashTable = new Dictionary<string,PromptExecutionSettings>();
                    if(promptExecutionSettings is not null)
                    {
                        settingsHashTable.Add("default",  promptExecutionSettings);
                    }
                   

                    IDictionary<string,object> args ;
                    if(templateArgs !=null)
                    {
                        // The arguments must implement IDictionary<string, object>; any other
                        // value throws InvalidCastException and the returned task faults.
                        args =(IDictionary<string,object>)templateArgs;
                    }else{
                        args=new Dictionary<string, object> ();
                    }
                    var arguments =new KernelArguments(args, settingsHashTable );
                 
                  // Renders and runs the template with these arguments; the result metadata is
                  // logged at Debug and only the result's string form reaches the script.
                  var result=  await kernel.InvokePromptAsync(templateString,arguments);
                  logger.LogDebug("JS prompt invokePromptAsync : " + JsonSerializer.Serialize(result.Metadata));
               
                    return result.ToString();
                }),
                chatCompletionJson= new Func<string  ,   dynamic, Task<JsValue>>(
                   
                    async (chatHistoryJson,settings)=>{
                        // Expects JSON that System.Text.Json can read as a ChatHistory;
                        // GetRequiredService throws when the kernel has no IChatCompletionService
                        // registered.
                        Microsoft.SemanticKernel.ChatCompletion.ChatHistory chatHistory = JsonSerializer.Deserialize< Microsoft.SemanticKernel.ChatCompletion.ChatHistory>(chatHistoryJson);
                    var chatCompletionService = kernel.GetRequiredService<IChatCompletionService>();
                    string executionDefaultSettingsJson = "{}"; 
                    if (settings is not null  &&  settings is not string ) {
                         executionDefaultSettingsJson  = JsonSerializer.Serialize(settings);
                        
                    }
                    if (settings is not null  &&  settings is  string) {
                        executionDefaultSettingsJson=settings;
                    }
                    logger.LogDebug("JS chat settings : " + executionDefaultSettingsJson);
                    
                
                    // Same settings rule as invokePromptJson, but the settings object is passed
                    // straight to the service instead of through KernelArguments.
                    var promptExecutionSettings =JsonSerializer.Deserialize<OpenAIPromptExecutionSettings >(executionDefaultSettingsJson);
                    var message = await chatCompletionService.GetChatMessageContentAsync(
                      chatHistory,
                      promptExecutionSettings
                      );
                    // The reply is serialized and reparsed with a JsonParser bound to this engine,
                    // so the script receives a plain JavaScript object rather than a CLR wrapper.
                    var completionMessage=JsonSerializer.Serialize(message);
                    JsonParser parser = new JsonParser(engine);
                    
                    return parser.Parse(completionMessage);
                })

            });

            // Evaluated after kernel is set, in the same global scope.
            engine.LoadChatHistorySKModule();
            return engine;
        }

        public static Engine LoadFetchModule(this  Engine engine, HttpClient defaultHttpClient=null, Dictionary<string, string> defaultHttpHeaders=null)
        {

            engine.SetValue("fetch", new Func<string,IDictionary<string,dynamic>, Task<object>>(
             

                async (url,option)=>{

                    // Missing or wrongly typed option values fall back to GET, an empty body and
                    // no headers; for example {method:"POST"} sends a POST with an empty body.
                    if(option is null ){
                          option=new Dictionary<string, dynamic> ();
                    }
                      var method =option.ContainsKey("method")? option["method"] as string ??"GET": "GET"; 
                var body=option.ContainsKey("body")? option["body"] as string ??"":"";
                var headers=option.ContainsKey("headers")? option["headers"] as  IDictionary<string, dynamic> ??new Dictionary<string, dynamic> (): new Dictionary<string, dynamic> ();
                
                // The body always goes as UTF-8 content typed application/json, even for GET, so
                // script content-type headers cannot change it.
                var  request = new HttpRequestMessage(new HttpMethod(method), url)
                        {
                            Content = new StringContent(body, Encoding.UTF8, "application/json")
                        };
                 // A supplied client is reused across calls; otherwise each call takes a new
                 // client from the factory.
                 var httpClient=defaultHttpClient ?? HttpClientFactory.CreateClient();
                     foreach (var header in headers)
                        {
                           

                            // The case-insensitive match drops any header whose name contains
                            // "content-type", since content headers are rejected on request
                            // headers, and skips null values.
                            if (!header.Key.ToLower().Contains("content-type") && header.Value!=null)
                            {
                               
                                request.Headers.Add(header.Key, header.Value.ToString());
                            }
                        }
               // Defaults are applied last and replace script headers of the same name; a script
               // Authorization header is overridden when the defaults carry one.
               if(defaultHttpHeaders !=null) {
                foreach (var header in defaultHttpHeaders)
                        {
                          
                            request.Headers.Remove(header.Key);
                            
                            request.Headers.Add(header.Key, header.Value);
                        }
               }
              // The response is returned whatever its status; ok is true only for 2xx, and
              // statusText is the enum name, e.g. "NotFound" for 404, not the server's reason
              // phrase.
              var response=await httpClient.SendAsync(request);
            Func<Task<string>> text=async ()=>{
                        return await response.Content.ReadAsStringAsync();

            };

           // Reads the body each time it is called and parses it into a JavaScript value; text
           // that is not valid JSON throws.
           Func<Task<JsValue>> json=async ()=>{
                 JsonParser  parser= new JsonParser(engine);
                              
                 return parser.Parse(await response.Content.ReadAsStringAsync());

            };
            return new
        {
            ok = response.IsSuccessStatusCode,
            status=(int)response.StatusCode,
            statusText =response.StatusCode.ToString(),
            url =url,
            json = json,
            text = text
        };

                } ));
      





             // Declares http_send globally as a helper that awaits fetch and resolves with the
             // body text.
             engine.Evaluate(@"
async function http_send(url,option){
  const response=  await fetch(url,option);
  const text = await response.text();
  return text;
}
http_send

");
return engine;
      
        }
        

   




     public static Engine LoadLogModule(this  Engine engine, ILogger logger)
        {
                  Action<object> 
            log= (object obj) =>
            {


                // Each call builds a throwaway Engine to run JSON.stringify on the single
                // argument, then logs the text at Debug level.
                var json =new Engine().Execute($"function print(obj){{ return JSON.stringify(obj)}}").Invoke("print",obj);
                logger.LogDebug($"JS Log:  {json}  ");

            };

             engine.SetValue("log",log);
             // console is replaced with an object holding only log, which shares the same
             // delegate.
             engine.SetValue("console",new{log=log});
             return engine;


        }
          public static string ReadEmbeddedResource(string resourceName)
        {
            // Names are manifest names in this assembly, e.g.
            // "NorsaTia.SemanticKernel.js.sk.ChatHistory.js"; the content is decoded as UTF-8.
            var assembly = Assembly.GetExecutingAssembly();

            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException($"Resource {resourceName} not found. ");
                }

                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd(); 
                }
            }
        }
    }
}

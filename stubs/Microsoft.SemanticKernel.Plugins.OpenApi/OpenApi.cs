// Stand-in for the Microsoft.SemanticKernel.Plugins.OpenApi package, which is not served here. It holds only the
// members NorsaTia calls: OpenApiDocumentParser reads an OpenAPI document (JSON or YAML) with Microsoft.OpenApi,
// and Kernel.ImportPluginFromOpenApi turns its operations into kernel functions that make the HTTP calls.

using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.OpenApi;
using Microsoft.OpenApi.Reader;
using Microsoft.SemanticKernel.Plugins.OpenApi;

namespace Microsoft.SemanticKernel.Plugins.OpenApi
{
    public delegate Task AuthenticateRequestAsyncCallback(HttpRequestMessage request, CancellationToken cancellationToken = default);

    public readonly record struct OperationSelectionPredicateContext(string? Id);

    public class OpenApiFunctionExecutionParameters
    {
        public AuthenticateRequestAsyncCallback? AuthCallback { get; set; }
        public Func<OperationSelectionPredicateContext, bool>? OperationSelectionPredicate { get; set; }
        public Uri? ServerUrlOverride { get; set; }
    }

    public class RestApiSpecification
    {
        public required IList<RestApiOperation> Operations { get; init; }
    }

    public class RestApiOperation
    {
        public string? Id { get; init; }
        public string? Description { get; init; }
        public required HttpMethod Method { get; init; }
        public required string Path { get; init; }
        public string? ServerUrl { get; init; }
        public required IReadOnlyList<RestApiParameter> Parameters { get; init; }
        /// <summary>The media type of the request body, if the operation has one.</summary>
        public string? PayloadMediaType { get; init; }
        public bool IsPayloadRequired { get; init; }
        public required IReadOnlyDictionary<string, RestApiExpectedResponse> Responses { get; init; }
    }

    public class RestApiParameter
    {
        public required string Name { get; init; }
        public string? Description { get; init; }
        public ParameterLocation? Location { get; init; }
        public KernelJsonSchema? Schema { get; init; }
        public object? DefaultValue { get; init; }
        public bool IsRequired { get; init; }
    }

    public class RestApiExpectedResponse
    {
        public string? Description { get; init; }
        public KernelJsonSchema? Schema { get; init; }
    }

    public class OpenApiDocumentParser
    {
        public async Task<RestApiSpecification> ParseAsync(Stream stream, CancellationToken cancellationToken = default)
        {
            var settings = new OpenApiReaderSettings();
            settings.AddYamlReader();
            var (document, diagnostic) = await OpenApiDocument.LoadAsync(stream, null, settings, cancellationToken);
            if (document?.Paths == null)
                throw new KernelException("Invalid OpenAPI document: " + string.Join("; ", diagnostic?.Errors.Select(e => e.Message) ?? []));

            var serverUrl = document.Servers?.FirstOrDefault()?.Url;
            return new RestApiSpecification
            {
                Operations = document.Paths.SelectMany(path => (path.Value.Operations ?? []).Select(o => new RestApiOperation
                {
                    Id = o.Value.OperationId,
                    Description = o.Value.Description ?? o.Value.Summary,
                    Method = o.Key,
                    Path = path.Key,
                    ServerUrl = path.Value.Servers?.FirstOrDefault()?.Url ?? serverUrl,
                    Parameters = (path.Value.Parameters ?? []).Concat(o.Value.Parameters ?? []).Select(p => new RestApiParameter
                    {
                        Name = p.Name!,
                        Description = p.Description,
                        Location = p.In,
                        Schema = ToKernelJsonSchema(p.Schema),
                        DefaultValue = p.Schema?.Default?.ToString(),
                        IsRequired = p.Required
                    }).ToList(),
                    PayloadMediaType = o.Value.RequestBody?.Content?.Keys.FirstOrDefault(),
                    IsPayloadRequired = o.Value.RequestBody?.Required ?? false,
                    Responses = (o.Value.Responses ?? []).ToDictionary(r => r.Key, r => new RestApiExpectedResponse
                    {
                        Description = r.Value.Description,
                        Schema = ToKernelJsonSchema(r.Value.Content?.Values.FirstOrDefault()?.Schema)
                    })
                })).ToList()
            };
        }

        private static KernelJsonSchema? ToKernelJsonSchema(IOpenApiSchema? schema)
        {
            if (schema == null) return null;
            using var text = new StringWriter(CultureInfo.InvariantCulture);
            schema.SerializeAsV3(new OpenApiJsonWriter(text));
            return KernelJsonSchema.Parse(text.ToString());
        }
    }
}

namespace Microsoft.SemanticKernel
{
    public static partial class OpenApiKernelExtensions
    {
        private static readonly HttpClient HttpClient = new();

        /// <summary>Adds a plugin with one function per operation; each function sends the operation's request
        /// (path, query and header parameters, and the <c>payload</c> argument as body) and returns the response text.</summary>
        public static KernelPlugin ImportPluginFromOpenApi(this Kernel kernel, string pluginName,
            RestApiSpecification specification, OpenApiFunctionExecutionParameters? executionParameters = null)
        {
            var functions = specification.Operations
                .Where(o => executionParameters?.OperationSelectionPredicate?.Invoke(new(o.Id)) ?? true)
                .Select(o => CreateFunction(o, executionParameters));
            return kernel.ImportPluginFromFunctions(pluginName, functions);
        }

        private static KernelFunction CreateFunction(RestApiOperation operation, OpenApiFunctionExecutionParameters? executionParameters)
        {
            var parameters = operation.Parameters.Select(p => new KernelParameterMetadata(ToValidName(p.Name))
            {
                Description = p.Description, Schema = p.Schema, DefaultValue = p.DefaultValue, IsRequired = p.IsRequired
            }).ToList();
            if (operation.PayloadMediaType != null)
                parameters.Add(new KernelParameterMetadata("payload") { Description = "The request body", IsRequired = operation.IsPayloadRequired });

            return KernelFunctionFactory.CreateFromMethod(async (KernelArguments arguments, CancellationToken cancellationToken) =>
                {
                    string? Argument(string name) => arguments.TryGetValue(name, out var v) && v != null
                        ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;

                    var path = operation.Path;
                    var query = new List<string>();
                    var headers = new List<(string, string)>();
                    foreach (var p in operation.Parameters)
                    {
                        var value = Argument(ToValidName(p.Name)) ?? p.DefaultValue?.ToString();
                        // A parameter with no argument and no default is silently left out of the
                        // request here, even when it is marked required, unlike the Semantic
                        // Kernel package, which throws a KernelException for a missing required
                        // argument.
                        if (value == null) continue;
                        if (p.Location == ParameterLocation.Path) path = path.Replace("{" + p.Name + "}", Uri.EscapeDataString(value));
                        else if (p.Location == ParameterLocation.Query) query.Add($"{Uri.EscapeDataString(p.Name)}={Uri.EscapeDataString(value)}");
                        else if (p.Location == ParameterLocation.Header) headers.Add((p.Name, value));
                    }

                    var server = executionParameters?.ServerUrlOverride?.ToString() ?? operation.ServerUrl ?? "";
                    var url = server.TrimEnd('/') + path + (query.Count > 0 ? "?" + string.Join("&", query) : "");
                    using var request = new HttpRequestMessage(operation.Method, url);
                    foreach (var (name, value) in headers) request.Headers.TryAddWithoutValidation(name, value);
                    if (operation.PayloadMediaType != null && Argument("payload") is { } payload)
                        request.Content = new StringContent(payload, Encoding.UTF8, operation.PayloadMediaType);
                    if (executionParameters?.AuthCallback != null) await executionParameters.AuthCallback(request, cancellationToken);

                    using var response = await HttpClient.SendAsync(request, cancellationToken);
                    var content = await response.Content.ReadAsStringAsync(cancellationToken);
                    if (!response.IsSuccessStatusCode)
                        throw new HttpOperationException(response.StatusCode, content, $"{operation.Method} {url} answered {(int)response.StatusCode}", null);
                    // The function returns the response body as a plain string, whereas the
                    // Semantic Kernel package returns a RestApiOperationResponse that carries the
                    // content together with its content type.
                    return content;
                },
                new KernelFunctionFromMethodOptions
                {
                    FunctionName = ToValidName(operation.Id ?? operation.Method + operation.Path),
                    Description = operation.Description,
                    Parameters = parameters,
                    ReturnParameter = new KernelReturnParameterMetadata { ParameterType = typeof(string) }
                });
        }

        private static string ToValidName(string name) => InvalidNameCharacters().Replace(name, "_");

        [GeneratedRegex("[^0-9A-Za-z_]")]
        private static partial Regex InvalidNameCharacters();
    }
}

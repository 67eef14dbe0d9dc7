/*
 * Checks YAML prompt-function definitions against a JSON Schema and reports each failure with
 * where it occurred. ValidatePromptFunctionYaml parses the text into a YAML stream, converts each
 * YAML document to a JsonNode and evaluates it against the embedded schema. Failing entries from
 * all documents are collected into one SchemaValidationResult. That result starts valid and
 * becomes invalid only when some document fails. Each SchemaValidationDetail records the document,
 * counted from 1, and the JSON pointer inside it that the errors belong to.
 */
using Yaml2JsonNode;
using YamlDotNet.RepresentationModel;
using System.Text.Json.Nodes;
using Json.Schema;
using NorsaTia.Infrastructure.Extensions;

#pragma warning disable CS0618 // 类型或成员已过时

namespace NorsaTia.Application.Plugins;

public static class JsonSchemaHelper {
    /// <summary>
    /// Draft-07 schema for one prompt function. It requires name, template, template_format,
    /// description and output_variable, limits template_format to handlebars or semantic-kernel,
    /// and requires a temperature in any execution_settings.default block. No additionalProperties
    /// keyword is set, so keys outside this list pass without error.
    /// </summary>
    public const string YAML_PROMPT_FUNCTION_SCHEMA = """
        {
          "$schema": "http://json-schema.org/draft-07/schema#",
          "title": "Prompt Plugin Schema",
          "type": "object",
          "properties": {
            "name": {
              "description": "The name of the function",
              "type": "string"
            },
            "template": {
              "description": "The prompt template of the function",
              "type": "string"
            },
            "template_format": {
              "description": "The format of the prompt template",
              "type": "string",
              "enum": ["handlebars", "semantic-kernel"]
            },
            "description": {
              "description": "The description of the function",
              "type": "string"
            },
            "input_variables": {
              "type": "array",
              "items": {
                "type": "object",
                "properties": {
                  "name": {
                    "description": "The name of the input variable",
                    "type": "string"
                  },
                  "description": {
                    "description": "The description of the input variable",
                    "type": "string"
                  },
                  "default": {
                    "description": "The default value of the input variable",
                    "type": ["string", "number", "boolean", "object", "array"]
                  },
                  "is_required": {
                    "description": "Whether the input variable is required",
                    "type": "boolean"
                  }
                },
                "required": ["name", "description"]
              }
            },
            "output_variable": {
              "type": "object",
              "properties": {
                "description": {
                  "type": "string"
                }
              },
              "required": ["description"]
            },
            "execution_settings": {
              "type": "object",
              "properties": {
                "default": {
                  "type": "object",
                  "properties": {
                    "model_id": {
                      "description": "The model id of LLM",
                      "type": "string"
                    },
                    "temperature": {
                      "description": "The temperature of LLM model for completion",
                      "type": "number"
                    },
                    "top_p": {
                      "description": "The top_p of LLM model for completion",
                      "type": "number"
                    },
                    "presence_penalty": {
                      "description": "The presence_penalty of LLM model for completion",
                      "type": "number"
                    },
                    "frequency_penalty": {
                      "description": "The frequency_penalty of LLM model for completion",
                      "type": "number"
                    },
                    "max_tokens": {
                      "description": "The max_tokens of LLM model for completion",
                      "type": "number"
                    },
                    "stop_sequences": {
                      "description": "The stop_sequences of LLM model for completion",
                      "type": "array",
                      "items": {
                        "type": "string"
                      }
                    }
                  },
                  "required": ["temperature"]
                }
              }
            }
          },
          "required": [
            "name",
            "template",
            "template_format",
            "description",
            "output_variable"
          ]
        }

        """;

    /// <summary>
    /// The result is valid when every document conforms. Input with no YAML documents gives a valid
    /// result with no details.
    /// </summary>
    public static SchemaValidationResult ValidatePromptFunctionYaml(string yamlContent) {
        var verifyResult = new SchemaValidationResult();

        // The schema text is parsed again on every call.
        var schema = JsonSchema.FromText(YAML_PROMPT_FUNCTION_SCHEMA);

        // 加载YAML字符串
        var yaml = new YamlStream();
        using (var reader = new StringReader(yamlContent)) {
            // Malformed YAML makes Load throw, so the error leaves this method as an exception
            // rather than becoming a validation detail.
            yaml.Load(reader);
        }

        // A stream may hold several documents separated by ---. Each one is checked on its own and
        // reported under its own number.
        for (var i = 0; i < yaml.Documents.Count; i++) {
            // 将YAML转换为JsonNode
            var jsonNode = YamlConverter.ToJsonNode(yaml.Documents[i]);
            // List output flattens the evaluation tree into one entry per schema and instance
            // location, which lets the filter below pick out the nodes that failed directly.
            var evaluationResults = schema.Evaluate(jsonNode, new EvaluationOptions {
                OutputFormat = OutputFormat.List
            });
            if (evaluationResults.IsValid == false) {
                verifyResult.IsValid = false;
                // The lambda below captures this local rather than the loop variable, because a
                // for loop's i is one variable shared by all iterations.
                var documentNumber = i + 1;

                // Only entries that both failed and carry their own errors are kept. List output
                // also includes failing parents whose only problem is a failing child, and those
                // have no messages. For example, a second document without template adds details
                // with DocumentNumber 2.
                verifyResult.Details.AddRange(evaluationResults.Details
                    .Where(w => w is { IsValid: false, HasErrors: true, })
                    .Select(x => new SchemaValidationDetail(x.InstanceLocation, x.Errors, documentNumber)));
            }
        }


        return verifyResult;
    }
}

/// <summary>
/// Aggregate for all documents in one YAML text. IsValid starts true and the validator only ever
/// sets it to false, and Details grows by one entry per failing schema node.
/// </summary>
public class SchemaValidationResult {
    public bool IsValid { get; set; } = true;

    public IList<SchemaValidationDetail> Details { get; } =
        new List<SchemaValidationDetail>();
}

/// <summary>
/// One failure inside one YAML document. Location is a pointer into that document's converted JSON,
/// Errors may be null, and DocumentNumber defaults to 1.
/// </summary>
public class SchemaValidationDetail {
    public SchemaValidationDetail(Json.Pointer.JsonPointer location,
        IReadOnlyDictionary<string, string>? errors, int documentNumber = 1) {
        DocumentNumber = documentNumber;
        Location = location;
        Errors = errors;
    }

    public int DocumentNumber { get; }
    public Json.Pointer.JsonPointer Location { get; }
    public IReadOnlyDictionary<string, string>? Errors { get; }
}

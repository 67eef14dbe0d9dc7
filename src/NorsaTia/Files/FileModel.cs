/*
 * Shape of a stored file, as returned by the remote upload endpoint.
 */
namespace NorsaTia.Files;

public record FileModel(string Id, string Name, string UrlPath, string Group = "");

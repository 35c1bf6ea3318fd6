/*
 * One listed mapping file: bare name, path, and whether it came from the writable directory.
 */
namespace Boundary;

public sealed record MappingFile(global::System.String Name, global::System.String Path, global::System.Boolean IsUserFile);

/*
 * Builder contract that sets a header value by key or removes a key.
 */
using NorsaTia.Infrastructure.Extensions;
using NorsaTia.Infrastructure.Wrapper;

namespace NorsaTia;

public interface ICloneBuilder
{
    void SetHeader(string key, string value);
    void Remove(string key);
}

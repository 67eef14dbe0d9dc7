/*
 * Supplies the kernel memory instance that DefaultActor uses to import and delete documents.
 */
using NorsaTia.Memory;
using NorsaTia.Memory.Configs;

namespace NorsaTia.Application.Memory.Services;

public interface IMemoryService
{
    Task<IKernelMemory> GetKernelMemoryAsync();
}

/*
 * Declares COM interop views of the shell's file operation object, shell items, and a progress
 * sink that managed code can implement and hand to the shell. IFileOperation and IShellItem are
 * called through runtime wrappers, so their failing HRESULTs surface as exceptions, while the
 * sink's methods return plain integer HRESULTs. Items are queued on an IFileOperation, can be
 * observed by a sink registered with Advise, and are acted on only when PerformOperations runs.
 */
using System.Runtime.InteropServices;

namespace StorageScanner.Core;

/// <summary>
/// COM vtable order: methods must stay declared in exactly this order, because calls go by slot
/// position, not by name.
/// </summary>
[ComImport, Guid("947aab5f-0a5c-4c13-b4d6-4bf7836fc9f8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IFileOperation
{
    /// <summary>
    /// The cookie returned here is the key Unadvise takes to detach that same sink.
    /// </summary>
    void Advise(IFileOperationProgressSink sink, out uint cookie);
    void Unadvise(uint cookie);
    void SetOperationFlags(uint flags);
    void SetProgressMessage([MarshalAs(UnmanagedType.LPWStr)] string message);
    void SetProgressDialog(nint dialog);
    void SetProperties(nint properties);
    void SetOwnerWindow(nint owner);
    void ApplyPropertiesToItem(IShellItem item);
    void ApplyPropertiesToItems(nint items);
    /// <summary>
    /// A sink passed with a single item gets callbacks for that item, alongside any sink registered
    /// through Advise.
    /// </summary>
    void RenameItem(IShellItem item, [MarshalAs(UnmanagedType.LPWStr)] string name, IFileOperationProgressSink sink);
    void RenameItems(nint items, [MarshalAs(UnmanagedType.LPWStr)] string name);
    void MoveItem(IShellItem item, IShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string name, IFileOperationProgressSink sink);
    void MoveItems(nint items, IShellItem destination);
    void CopyItem(IShellItem item, IShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string name, IFileOperationProgressSink sink);
    void CopyItems(nint items, IShellItem destination);
    void DeleteItem(IShellItem item, IFileOperationProgressSink sink);
    void DeleteItems(nint items);
    void NewItem(IShellItem destination, uint attributes, [MarshalAs(UnmanagedType.LPWStr)] string name, [MarshalAs(UnmanagedType.LPWStr)] string template, IFileOperationProgressSink sink);
    /// <summary>
    /// Queued rename, move, copy, delete and new-item requests run here; because this interface
    /// does not use PreserveSig, a failing HRESULT is thrown as an exception.
    /// </summary>
    void PerformOperations();
    /// <summary>
    /// Tells whether any queued operation stopped before it completed, which a normal return from
    /// PerformOperations does not show.
    /// </summary>
    void GetAnyOperationsAborted([MarshalAs(UnmanagedType.Bool)] out bool aborted);
}

/// <summary>
/// Only the first five IShellItem methods are declared, in slot order, so removing or reordering
/// one would shift every slot after it.
/// </summary>
[ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IShellItem
{
    void BindToHandler(nint context, ref Guid handler, ref Guid iid, out nint result);
    void GetParent(out IShellItem parent);
    /// <summary>
    /// The name comes back as a native string pointer, which the caller must convert and then free
    /// with CoTaskMemFree.
    /// </summary>
    void GetDisplayName(uint type, out nint name);
    void GetAttributes(uint mask, out uint attributes);
    void Compare(IShellItem other, uint hint, out int order);
}

/// <summary>
/// Implemented by managed code and passed to the shell; PreserveSig returns the HRESULT directly so
/// a sink can return a code without throwing.
/// </summary>
[Guid("04b0f1a7-9490-44bc-96e1-4296a31252e2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
internal interface IFileOperationProgressSink
{
    [PreserveSig] int StartOperations();
    [PreserveSig] int FinishOperations(int hr);
    [PreserveSig] int PreRenameItem(uint flags, IShellItem item, [MarshalAs(UnmanagedType.LPWStr)] string name);
    [PreserveSig] int PostRenameItem(uint flags, IShellItem item, [MarshalAs(UnmanagedType.LPWStr)] string name, int hr, IShellItem result);
    [PreserveSig] int PreMoveItem(uint flags, IShellItem item, IShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string name);
    [PreserveSig] int PostMoveItem(uint flags, IShellItem item, IShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string name, int hr, IShellItem result);
    [PreserveSig] int PreCopyItem(uint flags, IShellItem item, IShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string name);
    [PreserveSig] int PostCopyItem(uint flags, IShellItem item, IShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string name, int hr, IShellItem result);
    [PreserveSig] int PreDeleteItem(uint flags, IShellItem item);
    [PreserveSig] int PostDeleteItem(uint flags, IShellItem item, int hr, IShellItem result);
    [PreserveSig] int PreNewItem(uint flags, IShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string name);
    [PreserveSig] int PostNewItem(uint flags, IShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string name, [MarshalAs(UnmanagedType.LPWStr)] string template, uint attributes, int hr, IShellItem result);
    /// <summary>
    /// The two counts give the fraction of work done; for example, 3 complete of 12 total is 25
    /// percent.
    /// </summary>
    [PreserveSig] int UpdateProgress(uint total, uint complete);
    [PreserveSig] int ResetTimer();
    [PreserveSig] int PauseTimer();
    [PreserveSig] int ResumeTimer();
}

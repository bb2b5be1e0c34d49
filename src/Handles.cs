using System;

// The slots in which the framework's blocks keep a managed object: each holds one GCHandle, as
// GCHandle.ToIntPtr gives it, and is filled, read and freed only by Module1's handle functions.

internal struct EventsHandle { public IntPtr Handle; }
internal struct InputPropertiesHandle { public IntPtr Handle; }
internal struct SegmentPropertiesHandle { public IntPtr Handle; }
internal struct TextPropertiesHandle { public IntPtr Handle; }
internal struct TagPropertiesHandle { public IntPtr Handle; }
internal struct CustomInfoPropertiesHandle { public IntPtr Handle; }
internal struct PreviewWriterHandle { public IntPtr Handle; }
internal struct ScannerHandle { public IntPtr Handle; }
internal struct ComponentHandle { public IntPtr Handle; }
internal struct ParserHandle { public IntPtr Handle; }
internal struct WriterHandle { public IntPtr Handle; }

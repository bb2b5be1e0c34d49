// Stand-in for the framework's std::wstring: one pointer to a null-terminated UTF-16 buffer on the
// C heap, owned by the string and copied by the native AssignStringCopy.
namespace std
{
    public unsafe struct WideString
    {
        public char* Chars;
    }
}

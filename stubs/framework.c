/* Stand-in for the framework's native helpers that Module1 imports: copying a colour and a
   wide string. A Colour is 4 bytes (the fourth is its set flag); a WideString is one pointer to a
   null-terminated UTF-16 buffer on the C heap, owned by the string. */
#include <stdlib.h>
#include <string.h>

typedef struct { unsigned char bytes[4]; } Colour;
typedef struct { unsigned short *chars; } WideString;

Colour *CopyColour(Colour *target, const Colour *source)
{
    *target = *source;
    return target;
}

Colour *AssignColour(Colour *target, const Colour *source)
{
    *target = *source;
    return target;
}

WideString *AssignStringCopy(WideString *target, const WideString *source)
{
    /* The copy is made before the old buffer is freed, so assigning a string to itself works. */
    unsigned short *copy = NULL;
    if (source->chars != NULL)
    {
        size_t length = 0;
        while (source->chars[length] != 0)
        {
            length++;
        }
        copy = malloc((length + 1) * sizeof *copy);
        memcpy(copy, source->chars, (length + 1) * sizeof *copy);
    }
    free(target->chars);
    target->chars = copy;
    return target;
}

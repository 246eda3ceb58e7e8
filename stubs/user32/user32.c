/*
 * Sustituto de user32.dll para Mono en Linux (no es el user32 de Windows).
 * Mono carga libuser32.so para los [DllImport("user32.dll")] de NativeKeyboard.
 * Cada función da la respuesta de Windows cuando no tiene nada que dar:
 * GetKeyboardState devuelve FALSE, así el visor sigue por su camino de KeyPress.
 */
int GetKeyboardState(unsigned char *keyState)
{
    (void)keyState;
    return 0;
}

unsigned int MapVirtualKey(unsigned int code, unsigned int mapType)
{
    (void)code;
    (void)mapType;
    return 0;
}

void *GetKeyboardLayout(unsigned int threadId)
{
    (void)threadId;
    return 0;
}

int ToUnicodeEx(unsigned int virtKey, unsigned int scanCode, const unsigned char *keyState,
                unsigned short *buffer, int bufferSize, unsigned int flags, void *layout)
{
    (void)virtKey; (void)scanCode; (void)keyState; (void)buffer; (void)bufferSize; (void)flags; (void)layout;
    return 0;
}

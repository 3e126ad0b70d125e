/* 대역(stand-in): Mono에 없는 Win32 함수들. Windows 밖의 빌드가 libvcwin32.so로 만들고, app.config의 dllmap이 user32·gdi32를 여기로 돌린다.
   RegisterHotKey는 등록된 (조합키, 키) 표를 두고 이미 있는 것은 거절한다 — Windows처럼. 나머지는 성공하거나 "창 없음"을 돌려준다. */
#include <stdint.h>

#define MAXKEYS 64
static struct { void *h; int id; unsigned mod, vk; int used; } keys[MAXKEYS];

int RegisterHotKey(void *h, int id, unsigned mod, unsigned vk)
{
    int i, free = -1;
    mod &= ~0x4000u;                                   /* MOD_NOREPEAT은 조합에 안 친다 */
    for (i = 0; i < MAXKEYS; i++) {
        if (!keys[i].used) { if (free < 0) free = i; continue; }
        if ((keys[i].mod == mod && keys[i].vk == vk) || (keys[i].h == h && keys[i].id == id)) return 0;
    }
    if (free < 0) return 0;
    keys[free].h = h; keys[free].id = id; keys[free].mod = mod; keys[free].vk = vk; keys[free].used = 1;
    return 1;
}

int UnregisterHotKey(void *h, int id)
{
    for (int i = 0; i < MAXKEYS; i++)
        if (keys[i].used && keys[i].h == h && keys[i].id == id) { keys[i].used = 0; return 1; }
    return 0;
}

void *FindWindow(const char *cls, const char *title) { return 0; }
int ShowWindow(void *h, int cmd) { return 1; }
int SetForegroundWindow(void *h) { return 1; }

/* 겹친 창(layered window) 그리기 — 여기서는 받기만 한다. 그림은 --snapshot으로 본다. */
void *GetDC(void *h) { return (void *)1; }
int ReleaseDC(void *h, void *dc) { return 1; }
void *CreateCompatibleDC(void *dc) { return (void *)1; }
int DeleteDC(void *dc) { return 1; }
void *SelectObject(void *dc, void *o) { return (void *)1; }
int DeleteObject(void *o) { return 1; }
int UpdateLayeredWindow(void *h, void *dst, void *pt, void *size, void *src, void *srcpt, uint32_t key, void *blend, uint32_t flags) { return 1; }

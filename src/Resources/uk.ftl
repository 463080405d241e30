# KitchenDisplaySystem: тексти на касі, українська.

plbtn-qr = { $plugin }: QR-код для кухонних екранів
plbtn-ip = { $plugin }: IP-адреси
window-ip-title = Адреси для кухонних екранів
window-qr-title = { $plugin }: підключення екрана
window-qr-close = Закрити
notification-port-access-denied = { $plugin }: немає прав відкрити порт { $port }. Один раз запустіть { $script } від адміністратора — порт відкриється протягом 5 секунд.
notification-port-busy = { $plugin }: порт { $port } зайнятий іншою програмою. Закрийте її або змініть порт і дозвольте новий скриптом { $script }.

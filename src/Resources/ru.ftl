# KitchenDisplaySystem: тексты на кассе, русский.

plbtn-qr = { $plugin }: QR-код для кухонных экранов
plbtn-ip = { $plugin }: IP-адреса
window-ip-title = Адреса для кухонных экранов
window-qr-title = { $plugin }: подключение экрана
window-qr-close = Закрыть
notification-port-access-denied = { $plugin }: нет прав открыть порт { $port }. Один раз запустите { $script } от администратора — порт откроется в течение 5 секунд.
notification-port-busy = { $plugin }: порт { $port } занят другой программой. Закройте её или смените порт и разрешите новый скриптом { $script }.
